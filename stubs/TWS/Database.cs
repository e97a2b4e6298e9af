// Stand-in for the TWS server framework: TWS_Database (the configuration records the host keeps: domains, PBX links, contacts, devices, forwards).
using System;
using System.Collections.Generic;
using TWS_Constants;

namespace TWS_Database
{
  public class CDomain
  {
    public string Guid { get; set; }
    public string Name { get; set; }
  }

  /// <summary>One TCP link to a PBX node.</summary>
  public class CPbxLink
  {
    public string Guid { get; set; }
    public string Ip { get; set; }
    public int Port { get; set; }
    /// <summary>"site.cluster" entries separated by ';' (e.g. "1.0;2.*").</summary>
    public string SiteGrappe { get; set; }
    public EPbxType PbxType { get; set; }
    public int MaxDevices { get; set; } = 1000;
  }

  public class CUserInfos
  {
    public bool Init { get; set; }
  }

  public class CContact
  {
    public string Guid { get; set; }
    public bool IsUser { get; set; }
    public string DomainGuid { get; set; }
    public List<CDevice> Devices { get; set; } = new List<CDevice>();
    public CUserInfos UserInfos { get; set; } = new CUserInfos();
  }

  public class CDevice
  {
    public string Number { get; set; }
    public EProtocol Protocole { get; set; }
    public EMediaProtocol MediaProtocole { get; set; }
    /// <summary>When set, the device is monitored through this PBX link only.</summary>
    public string PbxLinkGuid { get; set; }
    public bool IsOneNumber { get; set; }
    public string Password { get; set; }
  }

  [Serializable]
  public class CForwardInfo
  {
    public string Imm { get; set; }
    public string ImmInt { get; set; }
    public string ImmExt { get; set; }
    public string Busy { get; set; }
    public string BusyInt { get; set; }
    public string BusyExt { get; set; }
    public string NoAns { get; set; }
    public string NoAnsInt { get; set; }
    public string NoAnsExt { get; set; }

    public override string ToString()
    {
      return "Imm=" + Imm + " ImmInt=" + ImmInt + " ImmExt=" + ImmExt + " Busy=" + Busy + " BusyInt=" + BusyInt + " BusyExt=" + BusyExt
           + " NoAns=" + NoAns + " NoAnsInt=" + NoAnsInt + " NoAnsExt=" + NoAnsExt;
    }
  }
}
