/*
 * Runs a TCP link that exchanges ASN.1-encoded remote-operation PDUs, each framed by a 5-byte
 * header. CProvider stamps each outgoing PDU with an incrementing invoke ID under lock(this),
 * encodes it with one shared encoder and hands the bytes to SendPDU(Byte[]), which prepends the
 * header. ReceivePdu reads a header, then exactly the body it announces, and raises OnEvent for
 * each message until the socket fails, then starts Restart on a background thread. IsMyProvider
 * matches a site key against the bracketed list built from the link's SiteGrappe.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ServiceModel;
using System.Net.Sockets;
using TWS_Logger;
using TWS_Constants;
using TWS_Context;
using TWS_Interfaces;
using Telvirex.TWS.GenericClass;
using TWS_Database;
using System.Net;
using System.IO;
using System.Collections;


namespace Telvirex.TWS.Server.VTI 
{
/*----------------------------------------------------------------------------*/

public enum EConnectionNumber : int
{
    c1 = 0,
    c2 = 1,
}

/*----------------------------------------------------------------------------*/

[Serializable]
public class VTIMonitorEventArgs : EventArgs
{
	private Device message;
    public VTIMonitorEventArgs(Device m)
	{
		Message = m;
	}

    public Device Message
	{
		get { return message; }
		set { message = value; }
	}
}
public delegate void VTIMonitorEventHandler(object sender, VTIMonitorEventArgs e);

/*----------------------------------------------------------------------------*/
public delegate void VTIMonitorEventCallBack(object sender, VTIMonitorEventArgs e);

/// <summary>
/// The constructor and finalizer only trace the ID, so creation and collection of a client can be
/// followed in the trace.
/// </summary>
public class VTIClient
{
	public int ID;
    public string szDevice;
    public VTIMonitorEventCallBack VTIMonitorCallBack;

	public VTIClient(int ID)
	{
		ClTrace.WriteLine("VTIClient->VTIClient({0})",ID);
		this.ID = ID;
	}

	~VTIClient()
	{
		ClTrace.WriteLine("VTIClient->~VTIClient({0})",ID);
	}
}
/*----------------------------------------------------------------------------*/
public class CAlert 
{
    public string m_alert;
	public System.Net.IPEndPoint m_ep;
    public bool m_bFindUser;
    public bool m_bFindUser2;
    public string m_user;
    public string m_user2;
    public string m_deviceTo;

    public CAlert(string alert, ref System.Net.IPEndPoint ep, string deviceTo, string user, string user2)
    {
        m_alert = alert;
        m_ep = ep;
        m_user = user;
        m_user2 = user2;
        m_deviceTo = deviceTo;
    }
}

/*----------------------------------------------------------------------------*/
public class CallGuid
{
public string m_callGuid;
public int m_n;
public SortedList m_devices;
public SortedList m_connexions;
public DateTime m_dt;


    public CallGuid()
    {
        m_devices = new SortedList();
        m_connexions = new SortedList();
        m_dt = DateTime.Now;
    }
}

public class CallsGuid
{
public Queue m_removeQueue;
public Hashtable m_CallsGuid;
public bool m_bCallGuidGenerator;

    public CallsGuid(bool bCallGuidGenerator)
    {
        m_CallsGuid = new Hashtable();
        m_removeQueue = new Queue();
        m_bCallGuidGenerator = bCallGuidGenerator;
    }


    /// <summary>
    /// Joins device and call id with a colon, e.g. device "201" and cid "7" give "201:7".
    /// </summary>
    public string Key(string device, string cid)
    {
        string key;

        key = device + ":" + cid;

        return key;
    }

    public void removeThread() 
    {
        while (true)
        {
        }
    }


    public void RemoveCallGuid(ref CGenericConnection pCon)
    {
    }


    public Boolean IsPresentCallGuid(ref CGenericConnection pCon)
    {
        return false;
    }

    /*----------------------------------------------------------------------------*/
    public string GetCallGuid(ref Device pDev, ref CGenericConnection pCon) 
    {
        return null;
    }
}


	/*------------------------------------------------------------------------*/
	/*------------------------------------------------------------------------*/
	/*------------------------------------------------------------------------*/

	// Classe CProvider
	// Classe de garde TCP 
	public class CProvider : CGenericProvider,IProvider
	{
	/// <summary>
	/// Next invoke ID for outgoing PDUs, shared by SendPDU(Object) and SendAdminPDU under
	/// lock(this) and wrapped back to 0 once above int.MaxValue - 7.
	/// </summary>
	protected int m_InvokeID;
    
    /// <summary>
    /// One encoder is reused for every outgoing PDU, so Encode and the read of Data must stay
    /// inside the same lock.
    /// </summary>
    private Unigone.Asn1RT.IEncoder m_enc;
    
    private String p_szSiteGrappe;      // Site de la grappe

    /// <summary>
    /// Holds each configured site as a bracketed token, e.g. "[1.2][3.*]", which IsMyProvider
    /// searches as plain text.
    /// </summary>
    public String m_szSiteGrappe
    {
        get { return p_szSiteGrappe;}
        set { p_szSiteGrappe = value ; }
    }
    
    
    /*------------------------------------------------------------------------*/
    // Constructeur de la classe pour un provider Node
	public CProvider(String id, CPbxLink pbxLink,CDomain domain): base(id, pbxLink, domain)
	{
        // Any exception here is only traced and logged, so the object is still returned, possibly
        // with later fields such as m_enc left unset.
        try
		{
            // A missing site list is replaced by "0.0" on the caller's pbxLink itself, so later
            // readers of that link see the default too.
            if (pbxLink.SiteGrappe == null)
            {
                pbxLink.SiteGrappe = "0.0";
            }

            // Each ';'-separated entry is wrapped in brackets, e.g. "1.2;3.*" becomes
            // "[1.2][3.*]"; the property starts null and concatenation treats null as empty.
            String[] sites=pbxLink.SiteGrappe.Split(";".ToCharArray());

            for ( int i =0 ; i< sites.Length;i++)
            {
                m_szSiteGrappe += ("[" + sites[i] + "]");
            }
            
            ClTrace.WriteLine("CProvider->CProvider(): Id {0}, Domain: {1}, Ip: {2}, maxDev: {3}",
				m_szId,m_szDomain,m_szId,m_maxDevices);
			m_InvokeID = 0;
            m_pbxType = EPbxType.VSTL;
            m_PbxVersion =  CContext.Controllers.Parameters.GetValue<int>("TWS_VTIXML-SMGVersion", 4096, null, null);
            m_ProtocolType = EProtocol.VTIXML;
            m_ProtocolSubType = EProcoleSubType.None;
            m_enc = PopcV3.PopcFactory.CreateEncoder();
		}
		catch(Exception ex)
		{
			ClTrace.WriteLine("CProvider({0})->Exception: {1}",m_szId,ex.Message);
			ClTraceEvt.WriteEvt("CProvider({0})->Exception : \n{1}\n{2}\n{3}",
				System.Diagnostics.EventLogEntryType.Error,m_szId,ex.Message,ex.Source,ex.StackTrace);
		}
	}

    public override bool updateProperties(CPbxLink pbxLink)
    {
        bool result = false;

        result = base.updateProperties(pbxLink);

        if (pbxLink.SiteGrappe == null)
        {
            pbxLink.SiteGrappe = "0.0";
        }
        // Cleared before rebuilding so a repeated update replaces the site list instead of
        // appending to it.
        m_szSiteGrappe = "";
        String[] sites=pbxLink.SiteGrappe.Split(";".ToCharArray());

        for ( int i =0 ; i< sites.Length;i++)
        {
            m_szSiteGrappe += ("[" + sites[i] + "]");
        }    

        ClTrace.WriteLine("CProvider()->updatePropertiesr(): Id {0}, Domain: {1}, Ip: {2}, maxDev: {3}",
                m_szId,m_szDomain,m_szId,m_maxDevices);
        
        return result;
    }
    /*------------------------------------------------------------------------*/
	/* Exceptions */
	private void writeException(Exception ex,string source)
	{
		ClTrace.WriteLine("CGenericProvider({0})->"+source+"->Exception: {1}",m_szId,ex.Message);
		ClTraceEvt.WriteEvt("CGenericProvider({0})->"+source+"->Exception:: {1}\n{2}\n{3}",
			System.Diagnostics.EventLogEntryType.Error,m_szId,ex.Message,ex.Source,ex.StackTrace);
	}
    /*------------------------------------------------------------------------*/
    public override bool IsMyProvider(Object providerKey)
    {
        // First looks for the exact token "[key]"; if that fails and the list holds a wildcard
        // ".*", it keeps the key up to its first '.' and looks for that prefix with "*]". Example:
        // list "[1.2][3.*]", key "3.7": "[3.7]" is absent, the '.' is at index 2, so the search is
        // for "[3.*]", which is found and returns true.
        String g=providerKey as String;

        String toFind="[" + g + "]";


        if (m_szSiteGrappe.IndexOf(toFind) >= 0 )
            return true;

        if (m_szSiteGrappe.IndexOf(".*") >= 0)
        {

            // With no '.' in the key, IndexOf gives -1 and the pattern shrinks to just "*]".
            int index=toFind.IndexOf(".");
            String toFind2=toFind.Substring(0,index+1) + "*]";
            if (m_szSiteGrappe.IndexOf(toFind2) >= 0)
                return true;
        }
        return false;
    }
    /*------------------------------------------------------------------------*/
    private void VTIPrintPdu(ref PopcV3.Remote_Operations_Generic_ROS_PDUs.ROS pdu,int Trace,string InOut)
    {
        // Each dump gets its own file, e.g. InOut "Exp" and Trace 12 give Trace\VTIXML_Exp_12.txt
        // under the application base directory; write errors are logged, not thrown.
        string path = AppDomain.CurrentDomain.BaseDirectory +"Trace\\VTIXML_" + InOut + "_";


        try
        {

            using System.IO.TextWriter tw  = new StreamWriter(path + Trace.ToString() + ".txt");
            Unigone.Asn1RT.IO.DefaultAsn1PrintWriter pr = new Unigone.Asn1RT.IO.DefaultAsn1PrintWriter(tw);
            pr.WriteLine(pdu);
            tw.Close();

        }
        catch(Exception e)
        {
            CLogger.Error(e,true);
        }
    }
    /*------------------------------------------------------------------------*/
    //
    //  SendPDU   -  Emission d'une PDU
    //
    /*------------------------------------------------------------------------*/
    public override long SendPDU(Object objPdu)
    {
    PopcV3.Remote_Operations_Generic_ROS_PDUs.ROS pdu = null;
    
    // The lock keeps ID assignment, encoding and the socket write in one step, so two senders
    // cannot take the same ID or mix encoder output.
    lock(this)
    {

        try
        {
            pdu=objPdu as PopcV3.Remote_Operations_Generic_ROS_PDUs.ROS;


            byte[] ldata;

            if (m_Status != EProviderStatus.Connected)
                return -1;

            #region pdu Manip

            // Wraps the counter to 0 well before int.MaxValue so the post-increment below cannot
            // overflow.
            if (m_InvokeID > int.MaxValue - 7)
            {
                 m_InvokeID = 0;
            }


            pdu.Invoke.invokeId().present().SetValue(m_InvokeID++);

            #endregion
            m_enc.Encode(pdu);


            

            ldata = m_enc.Data ;

            if (SendPDU(ldata) == -1)
                return -1;

        }
        catch(Exception e)
        {
            // The PDU is dumped with the ID it was given, then the counter is reset to 0, so the
            // return below yields -1.
            VTIPrintPdu(ref pdu,m_InvokeID -1,"Exp");
            CLogger.Error(e,true);
            m_InvokeID= 0;
        }
    }

        // Returns the ID just stamped: with the counter at 5 the PDU gets 5, the counter becomes 6
        // and 5 is returned.
        return (m_InvokeID -1);
    }

    /*------------------------------------------------------------------------*/
    public override long SendAdminPDU(Object objPdu)
    {
		// Works like SendPDU(Object) but skips the Connected status check; the byte-level send
		// still needs a connected socket.
		PopcV3.Remote_Operations_Generic_ROS_PDUs.ROS pdu = null;
        lock(this)
        {
            try
            {
                pdu=objPdu as PopcV3.Remote_Operations_Generic_ROS_PDUs.ROS;

                byte[] ldata;

                ClTrace.WriteLine("CProvider->SendPDU()");

                if (m_InvokeID > int.MaxValue - 7)
                {
                     m_InvokeID = 0;
                }


                pdu.Invoke.invokeId().present().SetValue(m_InvokeID++);


                m_enc.Encode(pdu);
                
                ldata = m_enc.Data ;

                if (SendPDU(ldata) == -1)
                    return -1;

            }

            catch(Exception e)
            {
                VTIPrintPdu(ref pdu,m_InvokeID -1,"Exp");
                CLogger.Error(e,true);
                m_InvokeID= 0;
            }
            
        }

        return (m_InvokeID -1);
    }
    /*------------------------------------------------------------------------*/
    //
    // ReceivePdu   -  Tâche de récupération des messages
    //
    // Réception d'un message : lecture TPKT
    //
    /*------------------------------------------------------------------------*/
    public override void ReceivePdu()
    {
        Int32 lgReceived;
        // Holds the 5-byte header, whose bytes 2 and 3 carry the big-endian total length.
        Byte[] lg=new Byte[5];
        m_ResynchronizeNeeded = false;
        Byte[] pduTpkt;
        int offset,lgpdu,lgleft;
        ProviderEventArgs e;

        // A null socket ends the method at once, without the restart at the end.
        while (base.m_Status != EProviderStatus.Disconnected)
        {
            if (s == null)
                return;
            if (!s.Connected)                
                {
                    ClTrace.WriteLine("GenericCProvider()->ReceivePdu s.Connected == false");
                    break;
                }
            try
            {
                    // TPKT 

                    lgleft=lg.Length;
                    offset=0;

                    // Receive may return fewer bytes than asked, so the header is read in a loop;
                    // a zero-byte read means the peer closed and is raised as a SocketException to
                    // reach the catch below.
                    while (lgleft > 0 )
                    {
                        lgReceived=s.Receive(lg,offset,lgleft, SocketFlags.None);
                        if ( lgReceived == 0 )
                        {
                            throw new SocketException(10058);
                        }

                        lgleft-= lgReceived;
                        offset+=lgReceived;
                        m_ResynchronizeNeeded = false;
                    }

                    // The length counts the header too, so 5 is subtracted: bytes 00 0F give 15, a
                    // 10-byte body; a value under 5 is treated as a broken stream.
                    lgpdu=(lg[3]+ 256*lg[2])-5;
                    if (lgpdu < 0)
                    {
                        throw new SocketException(10058);
                    }
                    pduTpkt=new Byte[lgpdu];
                    lgleft=lgpdu;
                    offset=0;


                    // The body is read the same way, but the loop also stops early if
                    // m_ResynchronizeNeeded turns true, which this method itself only sets false.
                    while (lgleft > 0 && m_ResynchronizeNeeded == false)
                    {
                        lgReceived=s.Receive(pduTpkt,offset,lgleft, SocketFlags.None);
                        
                        if ( lgReceived == 0 )
                        {
                            throw new SocketException(10058);
                        }
                        
                        lgleft-=lgReceived;
                        offset+=lgReceived;
                        if (lgleft > 0)
                        {
                            ClTrace.WriteLine("CGenericProvider{0}->ReceiveTpktPdu: Read more lgPdu: {1}, m_szId, lg read: {1}, offset: {2}, lgleft: {3}",
                                    lgpdu,lgReceived,offset,lgleft);
                        }
                    }
                
                    // The event carries the body without its header, plus its length; a
                    // zero-length body still raises one.
                    e = new ProviderEventArgs(m_Id,m_pbxType,m_pbxLink.Ip,pduTpkt,lgpdu);
                    OnEvent(e);

            }

            catch(ThreadAbortException ex)
            {
                // Only thread aborts and socket errors are caught, each ending the loop; any other
                // exception leaves ReceivePdu without the restart below.
                ClTrace.WriteLine("CGenericProvider({0}->ReceiveTpktPdu()->ThreadAbort: {1}",m_szId,ex.Message);
                break;
            }
            catch(SocketException ex)
            {
                writeException(ex,"ReceiveTpktPdu");
                break;
            }

        }
        // Restarts only when oThRead is not being aborted or stopped, i.e. the link dropped rather
        // than being shut down; the disconnection is counted and Restart runs on a background
        // thread.
        if ((oThRead.ThreadState != ThreadState.Aborted) 
                        && (oThRead.ThreadState != ThreadState.AbortRequested)
                        && (oThRead.ThreadState != ThreadState.StopRequested))
        {
            m_DeconnexionNumber ++;
            Thread t = new Thread(new ThreadStart(this.Restart));
            t.IsBackground = true;
            t.Start();
        }

            ClTrace.WriteLine("CGenericProvider({0}->ReceiveTpktPdu()->EndThread");

    }
    /*------------------------------------------------------------------------*/
    // SendPdu - Sous-traitance
    /*------------------------------------------------------------------------*/
	public override long SendPDU(Byte[] pduEnc)
	{
		try
		{
			if (s == null)
				return -1;

			if (s.Connected == false)                
				return -1;

			// Rewinds the shared output stream so each frame is written from offset 0.
			m_msOut.Position = 0;
                
            // Both header words go out in network byte order; a 10-byte payload is sent with
            // length 15.
            Int16 tpktVersion = IPAddress.HostToNetworkOrder((Int16)0x300);
            Int16 lgpdu = IPAddress.HostToNetworkOrder((Int16)(pduEnc.Length + 5));

			Byte crc  = 0xe8;
						
			m_bwOut.Write(tpktVersion);
			m_bwOut.Write(lgpdu);
			m_bwOut.Write(crc);
			m_bwOut.Write(pduEnc, 0, pduEnc.Length);
			
			s.Send(m_PduOut, pduEnc.Length+5, SocketFlags.None);

			// The returned count is the payload length without the header; any exception returns
			// -1.
			return pduEnc.Length;
		}
		catch(Exception e)
		{
			writeException(e,"SendTpktPDU");
			return -1;
		}
	}
    /*------------------------------------------------------------------------*/
	} // fin de classe
    /*------------------------------------------------------------------------*/
} // fin de namespace
