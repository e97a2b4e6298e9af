// Stand-in for the TWS server framework: Telvirex.TWS.GenericClass data classes (connections, CCos, users, voice-order and
// forward records, device sets, notifications, provider/device infos) and ToolsBox.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using TWS_Constants;
using TWS_Database;

namespace Telvirex.TWS.GenericClass
{
  public static class CTwsApplicationsGuids
  {
    public const string STA = "TWS-STA";
    public const string REC = "TWS-REC";
  }

  public class CGenericUser
  {
    public string m_rawUserNumber;
    public string m_publicUserNumber;
    public string m_internalPublicUserNumber;
    public bool m_IsRedList;
    public string m_PbxName;

    internal CGenericUser Copy() { return (CGenericUser)MemberwiseClone(); }
  }

  public class CCallAction
  {
  }

  /// <summary>One call leg of a device, as a client sees it.</summary>
  public class CGenericConnection
  {
    public string m_connectionId;
    public string m_deviceNumber;
    public string m_domainGuid;
    public string m_domainName;
    public string m_userGuid;
    public string m_queueGuid;
    public int m_monitorSet;
    public EConnectionState m_currentState;
    public EConnectionState m_lastState;
    public EStateReason m_currentReason;
    public EEventReason m_eventReason;
    public EConnectionDirection m_connectionDirection = EConnectionDirection.eOut;
    public CCallAction m_callAction = new CCallAction();
    /// <summary>The remote parties: [0] the remote user, [1] a second one.</summary>
    public CGenericUser[] m_Users;
    public CGenericUser genericForwardedUser;
    public CGenericUser genericLastRedirectedUser;

    public CGenericConnection()
    {
    }

    public CGenericConnection(string domainGuid, string userGuid, string connectionId)
    {
      m_domainGuid = domainGuid;
      m_userGuid = userGuid;
      m_connectionId = connectionId;
    }

    /// <summary>Sets m_Users[index] (growing the array) to a user with that number.</summary>
    public CGenericUser setSpeaker(int index, string domainGuid, EConnectionDirection direction, string number)
    {
      if (m_Users == null || m_Users.Length <= index)
      {
        CGenericUser[] users = new CGenericUser[index + 1];
        if (m_Users != null) Array.Copy(m_Users, users, m_Users.Length);
        m_Users = users;
      }
      return m_Users[index] = NewUser(number);
    }

    public CGenericUser setLastRedirectedSpeaker(string domainGuid, EConnectionDirection direction, string number)
    {
      return genericLastRedirectedUser = NewUser(number);
    }

    public CGenericUser setForwardedSpeaker(string domainGuid, EConnectionDirection direction, string number)
    {
      return genericForwardedUser = NewUser(number);
    }

    // Call-log and statistics bookkeeping of the host: the stand-in keeps no call log.
    public void setCurrentState() { }
    public void updateGenericUser() { }
    public void setCalledSpeaker(string domainGuid, EConnectionDirection direction, string number) { }
    public void setAltertingSpeakerCallLog(string domainGuid, EConnectionDirection direction, string number) { }
    public void setAnsweringSpeakerCallLog(string domainGuid, EConnectionDirection direction, string number) { }
    public void setLastRedirectedSpeakerCallLog(string domainGuid, EConnectionDirection direction, string number) { }
    public void setCalledSpeakerCallLog(string domainGuid, EConnectionDirection direction, string number) { }
    public void setCallingSpeakerCallLog(string domainGuid, EConnectionDirection direction, string number) { }
    public static void save(CGenericConnection connection, bool b) { }

    private static CGenericUser NewUser(string number)
    {
      return new CGenericUser { m_rawUserNumber = number, m_publicUserNumber = number, m_internalPublicUserNumber = number };
    }

    internal CGenericConnection Copy()
    {
      CGenericConnection c = (CGenericConnection)MemberwiseClone();
      c.m_Users = m_Users?.Select(u => u?.Copy()).ToArray();
      c.genericForwardedUser = genericForwardedUser?.Copy();
      c.genericLastRedirectedUser = genericLastRedirectedUser?.Copy();
      return c;
    }

    public override string ToString()
    {
      string users = m_Users == null ? "" : string.Join(",", m_Users.Select(u => u?.m_rawUserNumber));
      return "conn " + m_connectionId + " state=" + Tools.Name(m_currentState) + " reason=" + Tools.Name(m_currentReason)
           + " dir=" + Tools.Name(m_connectionDirection) + " remote=" + users
           + (genericLastRedirectedUser != null ? " redirected=" + genericLastRedirectedUser.m_rawUserNumber : "")
           + (genericForwardedUser != null ? " forwarded=" + genericForwardedUser.m_rawUserNumber : "");
    }
  }

  /// <summary>One CCO (call control object) of a device and its connections.</summary>
  public class CGenericCCo
  {
    public string m_ccoId;
    public ECCoState m_ccoState;
    public ECCoType m_ccoType;
    public CGenericConnection[] m_Connections = new CGenericConnection[0];
    public int m_conferenceBridgeId;

    internal CGenericCCo Copy()
    {
      CGenericCCo c = (CGenericCCo)MemberwiseClone();
      c.m_Connections = m_Connections?.Select(x => x?.Copy()).ToArray();
      return c;
    }

    public override string ToString()
    {
      return "cco " + m_ccoId + " state=" + Tools.Name(m_ccoState) + " type=" + Tools.Name(m_ccoType)
           + " [" + (m_Connections == null ? "" : string.Join("; ", m_Connections.Select(c => c == null ? "null" : c.ToString()))) + "]";
    }
  }

  public class CGenericConnectionSupervision
  {
    public CGenericConnection m_connection;

    public CGenericConnectionSupervision(ref CGenericConnection connection)
    {
      m_connection = connection;
    }

    public override string ToString()
    {
      return "supervised " + m_connection?.m_deviceNumber + " " + m_connection;
    }
  }

  /// <summary>RTP media order (where to send/receive the voice).</summary>
  public class CGenericRTPEvent
  {
    public int m_voCommand;
    public string m_distantNetwork;
    public int m_distantRTPTsapId;
    public int m_distantRTCPTsapId;
    public int m_codageType;
    public int m_codageSubType;
    public int m_framesNumber;
    public int m_rtpPayloadType;

    public void setFromVTIVoiceOrder(int voCommand, string distantNetwork, int rtpPort, int rtcpPort, int codageType, int codageSubType, int framesNumber, int rtpPayloadType)
    {
      m_voCommand = voCommand;
      m_distantNetwork = distantNetwork;
      m_distantRTPTsapId = rtpPort;
      m_distantRTCPTsapId = rtcpPort;
      m_codageType = codageType;
      m_codageSubType = codageSubType;
      m_framesNumber = framesNumber;
      m_rtpPayloadType = rtpPayloadType;
    }

    public override string ToString()
    {
      return "rtp cmd=" + m_voCommand + " " + m_distantNetwork + ":" + m_distantRTPTsapId + " rtcp=" + m_distantRTCPTsapId + " codec="
           + m_codageType + "/" + m_codageSubType + " frames=" + m_framesNumber + " payload=" + m_rtpPayloadType;
    }
  }

  public class CGenericDTMFToPlay
  {
    public string dtmfEvent;
    public bool success;
    public override string ToString() { return "dtmf to play=" + dtmfEvent + " success=" + success; }
  }

  public class CGenericDTMFEvent
  {
    public string dtmfEvent;
    public bool success;
    public override string ToString() { return "dtmf=" + dtmfEvent + " success=" + success; }
  }

  public class CGenericSoundEvent
  {
    public string m_ringTone;
    public CGenericSoundEvent(string ringTone) { m_ringTone = ringTone; }
    public override string ToString() { return "ringtone=" + m_ringTone; }
  }

  public class CGenericForwardEvent
  {
    public CForwardInfo ForwardInfo;
    public override string ToString() { return "forward " + ForwardInfo; }
  }

  /// <summary>One set of lines a device can be used as (CTI, softphone...).</summary>
  public class CGenericDeviceSet
  {
    public string Guid;
    public string Name;
    public EPbxType PbxType;
    public EProtocol ProtocolType;
    public string Number;
    public bool IsActive;
    public string Description;

    public CGenericDeviceSet(string guid, string name, EPbxType pbxType, EProtocol protocolType, string number, bool isActive, string description)
    {
      Guid = guid;
      Name = name;
      PbxType = pbxType;
      ProtocolType = protocolType;
      Number = number;
      IsActive = isActive;
      Description = description;
    }
  }

  /// <summary>Notification for a user (e.g. the voicemail count), delivered by CContext.Controllers.Notifications.</summary>
  public class CNotification
  {
    public List<string> Acls;
    public EActionType ActionType;
    public DateTime CreatedAt;
    public string NotifGuid;
    public string OwnerGuid;
    public string Parameter;
    public string Summary;
  }

  public class CProviderInfos
  {
    public string Guid;
    public string Domain;
    public string Host;
    public int Port;
    public string Site;
    public int Current;
    public int Count;
    public bool Connected;
  }

  public class CDeviceInfos
  {
    public string Device;
    public int Site;
    public int Cluster;
    public string Provider;
    public string vmNumber;
    public string State;
    public string Type;
    public int Ccos;
  }

  public static class ToolsBox
  {
    /// <summary>Copies the characters of s (one byte each) into the given array, as many as fit.</summary>
    public static void StringToByte(string s, ref byte[] bytes)
    {
      if (s == null) return;
      if (bytes == null) bytes = new byte[s.Length];
      int n = Math.Min(s.Length, bytes.Length);
      for (int i = 0; i < n; i++)
        bytes[i] = (byte)s[i];
    }

    public static void ByteToString(out string s, ref byte[] bytes)
    {
      s = ByteToString(bytes);
    }

    /// <summary>One character per byte; trailing NULs dropped.</summary>
    public static string ByteToString(byte[] bytes)
    {
      return bytes == null ? string.Empty : Encoding.Latin1.GetString(bytes).TrimEnd('\0');
    }

    /// <summary>Dotted IPv4 address into the first 4 bytes (0.0.0.0 when it does not parse).</summary>
    public static void IpToByte(string ip, ref byte[] bytes)
    {
      IPAddress address;
      if (ip == null || !IPAddress.TryParse(ip.Trim(), out address))
        address = IPAddress.Any;
      byte[] b = address.MapToIPv4().GetAddressBytes();
      if (bytes == null || bytes.Length < 4) bytes = new byte[4];
      Array.Copy(b, bytes, 4);
    }

    public static string IpToString(ref byte[] bytes)
    {
      if (bytes == null || bytes.Length < 4) return string.Empty;
      return bytes[0] + "." + bytes[1] + "." + bytes[2] + "." + bytes[3];
    }
  }

  internal static class Tools
  {
    /// <summary>Enum name and number (several names may share one number).</summary>
    internal static string Name(Enum e) { return e + "(" + Convert.ToInt32(e) + ")"; }
  }
}
