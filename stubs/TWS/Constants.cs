// Stand-in for the TWS server framework: TWS_Constants (the enums shared by the host and its service plug-ins).
namespace TWS_Constants
{
  /// <summary>
  /// Enums shared by the host and its services. Many members are aliases on one number: OK, CTI_OK
  /// and NoError are all 0. So a value converts to any of its aliases but prints as only one of
  /// them, and Tools.Name prints the number beside the name. EEventType gives its members no
  /// values, so they count up from 0 in the order written.
  /// </summary>
  public enum EError
  {
    OK = 0, CTI_OK = 0, eOk = 0, ERR_NONE = 0, NOERROR = 0, NoError = 0,
    CTI_BAD_TIMING = 1, ERR_TOO_SHORT_ACTIONS = 1,
    CTI_FORBIDDEN_OPERATION = 2, ERR_CONNEXION = 2,
    CTI_OBJECT_NOT_FOUND = 3, ERR_INEXISTE = 3, BAD_CALL_ID = 3,
    ERROR_UNKNOWN = 4, TECHNICAL = 4,
    BAD_DEVICE_TYPE = 5,
    CTI_COM_NOT_FOUND = 6,
    CTI_CONNECTION_FAIL = 7,
    CTI_INVALID_NUMBER = 8,
    CTI_INVALID_REFERENCE = 9,
    CTI_NOT_IMPLEMENTED = 10,
    ERROR_PROVIDER_NOT_AVAILABLE = 11,
    ERROR_UNKNOWN_DEVICE = 12,
    ERR_EXISTE = 13,
    eErrorInvalidInstance = 14,
    eErrorWrongParameters = 15,
  }

  public enum EServiceDeviceType
  {
    XTD = 1, SERVICE_DEVICE_TYPE_VTIXML_AGENT = 1, ePhoneDevice = 1,               // softphone
    SERVICE_DEVICE_TYPE_VTIXML_SIP = 2, eCTISIP = 2, DEVICE_TYPE_STATION = 2,      // CTI station
  }

  public enum EProviderStatus
  {
    NotStarted = 0,
    Connected = 1, connected = 1, PROVIDER_STATUS_STARTED = 1,
    Disconnected = 2,
  }

  public enum EProtocol { PROTOCOL_VTIXML = 0, VTIXML = 0, PROTOCOL_CTI = 1 }

  public enum EProcoleSubType { None = 0 }

  public enum EMediaProtocol { PROTOCOL_APP = 0, PROTOCOL_SIP = 1 }

  public enum EPbxType { VSTL = 1, PBX_TYPE_CTI = 2 }

  public enum EServerError
  {
    EServerErrorNone = 0,
    EServerFailure = 1, eJSONPacketError = 1, ERR_INTERNAL = 1,             // the device is in service
    eLogIn = 2, ERR_LINE_NOT_READY = 2,                                     // monitor stopped
    SERVER_ERROR_TCP_FAILURE = 3, SERVER_ERROR_SITE_OUT_OF_SERVICE = 3,
    SERVER_ERROR_CODEC_IP_CHNG = 4,
    SERVER_ERROR_INVALID_PROVIDER = 5,
    SERVER_ERROR_SIP_NOT_FOUND = 6,
    eAppNotAvailable = 7,
    eLogInFailed = 8,
  }

  public enum EServerStatus { SERVER_STATUS_STOPPED = 0, SERVER_STATUS_STARTING = 1, SERVER_STATUS_STARTED = 2, SERVER_STATUS_STOPING = 3 }

  public enum EMonitorType { STANDARD_MONITOR_TYPE = 0, CONFIG_MONITOR_TYPE = 1, START_CONFIG_MONITOR_TYPE = 2 }

  public enum EDeviceAction
  {
    ACTION_NONE = 0, None = 0,
    ACTION_PROVIDER_CHANGED = 1, CHANGE_PROVIDER = 1, Move = 1, ResetProvider = 1,
    ResetLine = 2,
    ACTION_SIP_CHANGED = 3,
    ACTION_MAKE_CALL = 4,
    ACTION_ANSWER_OFF_CALL = 5,
    ACTION_RETRIEVE_CALL = 6,
    ACTION_RECONNECT_CALL = 7,
    ACTION_BLIND_TRANSFER = 8,
    ALTERNATE = 9,
    ANSWER = 10,
    CLEAR = 11,
    CONFERENCE = 12,
    CONSULTATION = 13,
    DIVERT = 14,
    HOLD = 15,
  }

  public enum EConnectionState
  {
    CallState_Unknown = 0,
    CallState_Null = 1, eReleased = 1,
    CallState_Initiated = 2, DIALING = 2,
    CallState_Ringing = 3, RINGING = 3, eInitited = 3, EConnectionStateConnected = 3,
    CallState_Connected = 4, Connected = 4, eEstablished = 4, EConnectionStateEstablished = 4,
    OnHold = 5, HOLD = 5, eHeld = 5,
    Failed = 6, BUSY = 6, eBusy = 6,
    CallState_Idle = 7, IDLE = 7,
    QueryConference = 8, OFFHOOK_ACTIVE = 8,
    eDetroyed = 9,
  }

  public enum ECCoState
  {
    eNotInUse = 0, CCoState_Null = 0, Free = 0,
    eWaiting = 1, CCoState_Offering = 1,
    eBusy = 2,
    ePending = 3, CCoState_Outgoing = 3,
    eActive = 4, Active = 4,
    CCoState_Conference = 5,
  }

  public enum ECCoType { eNotInUse = 0, CCOStateFree = 0, eIncoming = 1, eOutgoing = 2, eInitInProgress = 3, internalIn = 4, externalOut = 5, internalOut = 6 }

  public enum EStateReason
  {
    None = 0,
    CLEARING_CAUSE_BUSY = 1, eBusy = 1,
    CLEARING_CAUSE_NO_ANSWER = 2, eNoReply = 2,
    InitiationReason_internalCall = 3,
    InitiationReason_vicarié = 4,
    eRemoved = 5,
    eAnsByCOVR = 6,
    eAnsByDivert = 7,
    eAnsByLineService = 8,
    eAnsByRCO = 9,
    eAnsByService = 10,
    eAnsByServiceCF = 11,
    eAnsByServiceCFB = 12,
    eAnsByServiceCFNR = 13,
    eCOVROK = 14,
    eDefRingingUser = 15,
    eDivertedByCOVR = 16,
    eDivertedByLineService = 17,
    eDoNotDisturbed = 18,
    eNoReplyDefl = 19,
    eODRefusedByDest = 20,
    eODRefusedByOrig = 21,
    eRedirectedByAttCallFwd = 22,
    eRedirectedByService = 23,
  }

  public enum EConnectionDirection { eOut = 0, EConnectionDirectionOutgoing = 0, eIncoming = 1, EConnectionDirectionIncoming = 1, eInt = 2 }

  public enum EEventReason { None = 0, OldNewEvent = 1 }

  public enum EActionType { eCMD = 0 }

  /// <summary>Kind of a record handed to a CGenericEventProvider.</summary>
  public enum EEventType
  {
    EVENT_CCOS, EVENT_CONNECTION, EVENT_SERVER_ERROR, EVENT_SUPERVISION, EVENT_QUEUE, EVENT_RTP, EVENT_DTMF_TO_PLAY,
    EVENT_DTMF, EVENT_SOUND, EVENT_FORWARD, EVENT_AGENT, EVENT_VOICE_ORDER, EVENT_NOTIFICATION, EVENT_VOICEMAIL_NB_MSG,
  }
}
