/*
 * Adds to IGenericProvider one string property, m_szSiteGrappe, with both getter and setter.
 */
using System;


using Telvirex.TWS.GenericClass;

namespace Telvirex.TWS.Server
{
    public interface IProvider  :IGenericProvider
    {
        
        String m_szSiteGrappe
        {
            get;
            set;
        }
    }

}
