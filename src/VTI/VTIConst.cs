/*
 * Gives names to the integer codes of the POPC V3 protocol, split into one enum per message field.
 * There is no logic here: an integer field is read or written by casting it to or from one of
 * these enums, so each member must keep its number. ETelComValues is built from EutTelComStatus,
 * so changing one of those numbers changes both enums.
 */
namespace Telvirex.TWS.Server.VTI
{
    // Valeurs du protocole POPC V3 partagées avec PopcV3.MODULEPOPC et le PBX

    public static class VTIConst
    {
        public enum ActionCCO { Intercept = 1 }

        public enum ActionFacTel { c0_Unhold = 0, c12_Callback = 12, c39_Accept = 39, c40_Decline = 40 }

        public enum ActionSpecialKeys { Flash = 101 }
    }

    // telComType (= MODULEPOPC_TelCom : mt_alerting, mt_connecting, mt_active, mt_release, mt_supervisionEvt, mt_supervisionRelEvt)
    public enum ETelComMessageTypes
    {
        TelComEstablish = 1,
        TelComDestroy = 2,
        TelComAnswer = 3,
        TelComConclusion = 4,
        /// <summary>
        /// The supervision types start at 0x80 (128), apart from the call events 1 to 4. The
        /// supervisor pair 0x82/0x83 follows the plain pair 0x80/0x81.
        /// </summary>
        TelComSupervisedStart = 0x80,
        TelComSupervisedStop = 0x81,
        SupervisorTelComSupervisedStart = 0x82,
        SupervisorTelComSupervisedStop = 0x83,
    }

    // telComType vu comme type de CCO
    public enum EutTelComType { ind = 1, msgInit = 2, msgFeature = 3, ccoNotInUse = 4 }

    // telComStatus (8 : pré-offre)
    public enum EutTelComStatus
    {
        /// <summary>
        /// No member has the value 1, so a cast of 1 gives an unnamed value.
        /// </summary>
        ccoNotInUse = 0,
        ingTeleServiceRequest = 2,
        ingNetworkReattempt = 3,
        rscTelephoneBusy = 4,
        ingTelephoneBusy = 5,
        ctiLogStatus = 6,
        idlState = 7,
        rqtTeleServiceRequest = 8,
    }

    /// <summary>
    /// Each member takes its number from EutTelComStatus, so a cast between the two enums keeps the
    /// value: OfferingTelCom is 2, ActiveTelCom is 3 and WaitingTelCom is 6.
    /// </summary>
    public enum ETelComValues
    {
        OfferingTelCom = EutTelComStatus.ingTeleServiceRequest,
        ActiveTelCom = EutTelComStatus.ingNetworkReattempt,
        WaitingTelCom = EutTelComStatus.ctiLogStatus,
    }

    // Call.status (5 : ignoré)
    public enum ESatusChoice { delivered = 0, offered = 1, established = 2, hold = 3, released = 4, inactive = 6 }

    // RemoteUser.status (voir getUserStatus)
    public enum ERemoteUserStatus
    {
        /// <summary>
        /// The numbers have gaps, such as 4, 6 and 9. A cast of a missing number gives an unnamed
        /// value, for which Enum.IsDefined returns false.
        /// </summary>
        COVROK = 0,
        ansByService = 1,
        ansByServiceCF = 2,
        ODRefusedByOrig = 3,
        busy = 5,
        ODRefusedByDest = 7,
        doNotDisturb = 8,
        noReplyDefl = 10,
        noReply = 18,
        deflRingingUser = 21,
        ansByCOVR = 22,
        ansByDivert = 23,
        ansByLineService = 24,
        ansByRCO = 25,
        ansByServiceCFB = 26,
        ansByServiceCFNR = 27,
        divertedByCOVR = 28,
        divertedByLineService = 29,
        redirectedByAttCallFwd = 30,
        redirectedByService = 31,
    }

    public enum EServiceLibStatusChoice { msgOK = 0, msgCancelled = 1, msgResourceUnavailable = 2 }
}
