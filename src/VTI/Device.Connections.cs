/*
 * Turns PBX service, server-facility and call-status arguments into state and events for one
 * monitored device. The three public handlers each take a lock on the device, read only the
 * optional parts present in the argument, and then either set device fields (voicemail number,
 * monitor set, last error, agent state) or push events to the web client and the notification
 * controller; exceptions are logged through writeException and not rethrown. The private helpers
 * keep p_genericConnections, the m_Delivered and m_Held lists and p_genericCCos in step:
 * updateConnection finds or creates a connection, updateConnectionInfo maps call status and remote
 * parties onto it, and updateCCoConnections rebuilds a CCO's connection array from the c1/c2 keys.
 */
using System;
using System.Text;
using PopcV3.MODULEPOPC;
using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Logger;
using TWS_Interfaces;
using System.Collections.Generic;
using System.Linq;
using TWS_Context;
using TWS_Database;

namespace Telvirex.TWS.Server.VTI
{
    public partial class Device : CGenericDevice, IDevice
    {
        /// <summary>
        /// Handles the service connection reply: takes the voicemail number and monitored set from
        /// the supplementary data, clears the user's Init flag unless the last error was a JSON
        /// packet error, and then reports to the web client.
        /// </summary>
        public void onServiceCx(ServiceCxArgument serviceCx)
        {
            // Traced once before and once after the lock, so the gap between the two timestamps
            // shows how long the handler waited behind other handlers on this device.
            ClTrace.WriteLine("CDevice({0})-onServiceCx->Start({1}->LastError: {2})", m_Device, DateTime.Now.ToString(), this.m_LastError);
            // All handlers and the connection helpers use this same lock, so device fields such as
            // m_vmNumber, m_monitorSet and m_LastError are never written by two events at once.
            lock (this)
            {
                ClTrace.WriteLine("CDevice({0})-onServiceCx->Enter({1})", m_Device, DateTime.Now.ToString());
                try
                {
                    if (serviceCx.HasSupplementaryDatas())
                    {
                        // Reset on every reply that carries supplementary data, so a reply with no
                        // voicemail number, or with one that is neither internal nor external,
                        // leaves m_vmNumber null and not holding the previous value.
                        this.m_vmNumber = null;
                        if (serviceCx.SupplementaryDatas.VmNumber != null)
                        {
                            if (serviceCx.SupplementaryDatas.vmNumber().IsInternalNumber())
                            {
                                // An internal voicemail number is read from its raw byte value,
                                // while an external one (below) is read from its digits field.
                                // Both are turned into text in the same way by
                                // ToolsBox.ByteToString.
                                byte[] buffer = serviceCx.SupplementaryDatas.vmNumber().internalNumber().ByteArrayValue;
                                string sAsciiValue;
                                ToolsBox.ByteToString(out sAsciiValue, ref buffer);
                                this.m_vmNumber = sAsciiValue;
                            }
                            else if (serviceCx.SupplementaryDatas.vmNumber().IsExternalNumber())
                            {
                                byte[] buffer = serviceCx.SupplementaryDatas.vmNumber().externalNumber().digits().ByteArrayValue;
                                string sAsciiValue;
                                ToolsBox.ByteToString(out sAsciiValue, ref buffer);
                                this.m_vmNumber = sAsciiValue;
                            }
                        }

                        if (serviceCx.SupplementaryDatas.HasMonitoringData())
                        {
                            // The monitored set is an integer, and it is also stored as text in
                            // m_DeviceTypeName, so both fields always hold the same figure.
                            m_monitorSet = (int)serviceCx.SupplementaryDatas.monitoringData().monitoredSet().IntValue;
                            CMonitor monitor = (CMonitor)m_genericApplication.m_genericMonitor;
                            // When the application monitor uses the SIP display layout, the set is
                            // shifted by 100; for example, monitored set 5 becomes 105 and
                            // m_DeviceTypeName becomes "105".
                            if (monitor.m_sipDisplayLayout)
                            {
                                m_monitorSet += 100;
                            }
                            this.m_DeviceTypeName = m_monitorSet.ToString();
                        }
                    }

                    // The user's Init flag is cleared only when the previous error on this device
                    // was not a JSON packet error. If no contact matches m_UserGuid, nothing
                    // changes.
                    if (this.m_LastError != EServerError.eJSONPacketError)
                    {
                        
                        // The inner try keeps a database failure from skipping the web-client
                        // event that follows. Such a failure is logged under the same
                        // "onServiceCx" tag.
                        try
                        {
                            CContact user = null;
                            user = CContext.Database.Queryable<CContact>().FirstOrDefault(u => u.Guid == this.m_UserGuid);
                            if (user != null && user.UserInfos.Init)
                            {
                                ClTrace.WriteLine("CDevice({0})-onServiceCx->user.Init({1})", m_Device, user.UserInfos.Init);
                                user.UserInfos.Init = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            writeException(ex, "onServiceCx");
                        }
                    }
                    WebClientSendServerErrorEvent(EServerError.eJSONPacketError);
                }
                catch (Exception ex)
                {
                    writeException(ex, "onServiceCx");
                }
            }
        }

        /// <summary>
        /// Maps the service library status to a login result for the web client and records it in
        /// m_LastError, which onServiceCx reads later.
        /// </summary>
        public void onServiceLib(ServiceLibArgument serviceLib)
        {
            lock (this)
            {
                ClTrace.WriteLine("CDevice({0})->onServiceLib(): {1}", m_Device, serviceLib.serviceLibStatus().IntValue);
                try
                {
                    // Resource unavailable reports eAppNotAvailable and leaves m_LastError
                    // unchanged.
                    if (serviceLib.serviceLibStatus().IntValue == (int)EServiceLibStatusChoice.msgResourceUnavailable)
                    {
                        this.WebClientSendServerErrorEvent(EServerError.eAppNotAvailable);
                    }
                    else if (serviceLib.serviceLibStatus().IntValue == (int)EServiceLibStatusChoice.msgCancelled)
                    {
                        // A cancelled request still sends eLogIn to the web client, but
                        // m_LastError records eLogInFailed, so later checks of m_LastError see the
                        // failure.
                        ClTrace.WriteLine("CDevice({0})->onServiceLib(): {1}", m_Device, EServiceLibStatusChoice.msgCancelled.ToString());
                        this.WebClientSendServerErrorEvent(EServerError.eLogIn);
                        this.m_LastError = EServerError.eLogInFailed;
                    }
                    else if (serviceLib.serviceLibStatus().IntValue == (int)EServiceLibStatusChoice.msgOK && this.m_DeviceType == EServiceDeviceType.eCTISIP)
                    {
                        // For a CTISIP device, an OK status sends eLogIn and records it, but
                        // unlike the final branch it does not raise OnDeviceEvent.
                        ClTrace.WriteLine("CDevice({0})->onServiceLib CTISIP(): {1}", m_Device, serviceLib.serviceLibStatus().IntValue);
                        if (this.m_DeviceType == EServiceDeviceType.eCTISIP)
                        {
                            WebClientSendServerErrorEvent(EServerError.eLogIn);
                            m_LastError = EServerError.eLogIn;
                        }
                    }
                    else
                    {
                        // Reached by any other status, and also by msgOK on a device that is not
                        // CTISIP. It records a successful login and notifies OnDeviceEvent
                        // subscribers with a null argument.
                        this.WebClientSendServerErrorEvent(EServerError.eLogIn);
                        this.m_LastError = EServerError.eLogIn;
                        if (OnDeviceEvent != null)
                            OnDeviceEvent.Invoke(null);
                    }
                }
                catch (Exception ex)
                {
                    writeException(ex, "onServiceLib");
                }
            }
        }

        /// <summary>
        /// Handles server facility data: message-waiting counts become a voicemail notification,
        /// forward info becomes a generic forward event, and group info updates the agent state.
        /// </summary>
        public void onServerArgument(ServerArgument server)
        {
            ClTrace.WriteLine("CDevice({0})-onServerArgument->Start({1})", m_Device, DateTime.Now.ToString());
            lock (this)
            {
                ClTrace.WriteLine("CDevice({0})-onServerArgument->Enter({1})", m_Device, DateTime.Now.ToString());
                try
                {
                    if (server.ServerFacilityList != null)
                    {
                        // Only the first facility in the list is examined; any further entries are
                        // ignored.
                        ServerFacility serverFacility = server.serverFacilityList().Get(0);
                        if (serverFacility.Facility != null)
                        {
                            if (serverFacility.Facility.MWIInfo != null)
                            {
                                if (serverFacility.Facility.MWIInfo.ControllingUserNr != null)
                                {
                                    // A notification is sent only when the message count changes,
                                    // so a repeated report of the same count does nothing. For
                                    // example, a count that goes from 2 to 3 sends one
                                    // notification, and a second report of 3 sends none.
                                    if (m_vmNumberOfMessage != (int)serverFacility.facility().mWIInfo().numberOfMessages().IntValue)
                                    {
                                        m_vmNumberOfMessage = (int)serverFacility.facility().mWIInfo().numberOfMessages().IntValue;

                                        // Create cmd notify
                                        string sNotifyCmd = "[TWS]cmd[/TWS][CMD]vm[/CMD]" + "[NumberOfMessage]" + m_vmNumberOfMessage + "[/NumberOfMessage]";

                                        // Send it
                                        if (!this.m_VMTWSFIRST)
                                        {
                                            // The notification is addressed and restricted to this
                                            // device's user only. Its NotifGuid is fixed per user
                                            // ("PBXVOICEMAIL-" plus the user guid), so each
                                            // voicemail notification for a user carries the same
                                            // identifier.
                                            CNotification notification = new CNotification();
                                            notification.Acls = new List<string>();
                                            notification.Acls.Add(this.m_UserGuid);
                                            notification.ActionType = EActionType.eCMD;
                                            notification.CreatedAt = DateTime.Now;
                                            notification.NotifGuid = "PBXVOICEMAIL-" + this.m_UserGuid;
                                            notification.OwnerGuid = this.m_UserGuid;
                                            notification.Parameter = string.Empty;
                                            // A single message is shown as "*", and any other
                                            // count as its number. For example, 1 gives "*", 4
                                            // gives "4" and 0 gives "0".
                                            if (m_vmNumberOfMessage == 1)
                                                notification.Summary = "*";
                                            else
                                                notification.Summary = m_vmNumberOfMessage.ToString();
                                            CContext.Controllers.Notifications.SendNotification(notification, true);
                                        }
                                    }
                                }
                            }
                            // Only the presence of forward info is used. The event carries a fresh
                            // CForwardInfo whose Imm is "VTIXML", and none of the PBX forward
                            // fields are copied into it.
                            if (serverFacility.Facility.ForwardInfo != null)
                            {
                                CGenericForwardEvent FwdEvent = new CGenericForwardEvent();
                                FwdEvent.ForwardInfo = new CForwardInfo();
                                FwdEvent.ForwardInfo.Imm = "VTIXML";
                                this.sendGenericEvent(FwdEvent);
                            }
                            if (serverFacility.Facility.GroupInfo != null)
                            {
                                var groupStatus = serverFacility.Facility.GroupInfo.GroupStatus;
                                // The agent state is set from the group status before
                                // WebClientSendAgentEvent is called, so the event reports the new
                                // value.
                                m_agentState = serverFacility.facility().groupInfo().groupStatus().IntValue;
                                this.WebClientSendAgentEvent();
                            }
                            if (serverFacility.Facility.PasswdInfo != null)
                            {
                                string oldPasswdInfo = serverFacility.Facility.PasswdInfo.OldPasswd;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    writeException(ex, "onServerArgument");
                }
            }
        }

        /*
         0: Event_CCOState_NotInUse
         1: Event_CCOState_Waiting
         2: Event_CCOState_Busy
         3: Event_CCOState_Pending
         4: Event_CCOState_Active
         */
        private ECCoState getCCoState(ref TelComArgument telCom)
        {
            // Maps the telecom status onto the CCO states listed above. Any status not named in a
            // case, for example an unknown value, falls through to eNotInUse.
            switch (telCom.telComStatus().IntValue)
            {
                // A network reattempt counts as an active CCO, not a waiting one.
                case (int)EutTelComStatus.ingNetworkReattempt:
                    return ECCoState.eActive;
                case (int)EutTelComStatus.rqtTeleServiceRequest:
                case (int)EutTelComStatus.ingTeleServiceRequest:
                    return ECCoState.eWaiting;
                case (int)EutTelComStatus.rscTelephoneBusy:
                case (int)EutTelComStatus.ingTelephoneBusy:
                    return ECCoState.eBusy;
                case (int)EutTelComStatus.ccoNotInUse:
                    return ECCoState.eNotInUse;
                // The CTI log status and the idle state both map to ePending.
                case (int)EutTelComStatus.ctiLogStatus:
                case (int)EutTelComStatus.idlState:
                    return ECCoState.ePending;
            }
            return ECCoState.eNotInUse;
        }

        /*
         0: Event_CCOType_NotInUse,
         1: Event_CCOType_Incoming,
         2: Event_CCOType_Outgoing,
         3: Event_CCOType_InitInProgress,
         */
        private ECCoType getCCoType(ref TelComArgument telCom)
        {
            // Maps the telecom message type onto the CCO types above. An init message means an
            // outgoing call, an indication means an incoming one, and any unlisted type gives
            // eNotInUse.
            switch (telCom.telComType().IntValue)
            {
                case (int)EutTelComType.msgInit:
                    return ECCoType.eOutgoing;
                case (int)EutTelComType.ind:
                    return ECCoType.eIncoming;
                case (int)EutTelComType.msgFeature:
                    return ECCoType.eInitInProgress;
                case (int)EutTelComType.ccoNotInUse:
                    return ECCoType.eNotInUse;
            }
            return ECCoType.eNotInUse;
        }

        /// <summary>
        /// Refreshes a CCO's id, state and type from one telecom argument. The id is the printable
        /// form of the CCO reference, and it is the same suffix used in the c1/c2 connection keys
        /// read by updateCCoConnections.
        /// </summary>
        private void updateCCo(ref TelComArgument telCom, ref CGenericCCo cco)
        {
            lock (cco)
            {
                cco.m_ccoId = telCom.refCCO().PrintableValue;
                cco.m_ccoState = getCCoState(ref telCom);
                cco.m_ccoType = getCCoType(ref telCom);
            }
        }

        /// <summary>
        /// Rebuilds the CCO's connection array from the entries keyed "c1"+id and "c2"+id, packing
        /// the live ones from index 0, and drops the CCO from p_genericCCos when none are left.
        /// </summary>
        private void updateCCoConnections(ref CGenericCCo cco)
        {
            lock (cco)
            {
                int nbCon = 0;
                // Two slots are enough because a CCO has at most the c1 and c2 connections.
                CGenericConnection[] ccoConnections = { null, null };

                // Connection c1
                ccoConnections[0] = (CGenericConnection)p_genericConnections[EConnectionNumber.c1.ToString() + cco.m_ccoId];
                // A c1 connection in the eDetroyed state is left in its slot but not counted, so
                // it is overwritten by c2 or cut off when the array is copied.
                if (ccoConnections[0] != null && ccoConnections[0].m_currentState != EConnectionState.eDetroyed)
                    ++nbCon;

                if (p_genericConnections.ContainsKey(EConnectionNumber.c2.ToString() + cco.m_ccoId))
                {
                    // Connection c2
                    ccoConnections[nbCon] = (CGenericConnection)p_genericConnections[EConnectionNumber.c2.ToString() + cco.m_ccoId];
                    if (ccoConnections[nbCon] != null)
                        ++nbCon;
                }

                // A new array sized to the live count replaces the old one, so callers never see
                // null padding.
                cco.m_Connections = new CGenericConnection[nbCon];
                for (int i = 0; i < nbCon; ++i)
                {
                    cco.m_Connections[i] = ccoConnections[i];
                }

                // Remove the cco in the list if there is no more connection
                if (nbCon == 0)
                    p_genericCCos.Remove(cco.m_ccoId);
            }
        }

        /// <summary>
        /// Returns the stored connection for the key, or null when the key is unknown; unlike
        /// updateConnection, it never creates one.
        /// </summary>
        private CGenericConnection getConnection(string connectionId)
        {
            CGenericConnection connection = null;
            if (p_genericConnections.ContainsKey(connectionId))
            {
                connection = (CGenericConnection)p_genericConnections[connectionId];
            }
            return connection;
        }
        /// <summary>
        /// Finds the connection for the key or creates and registers it, copying the device, domain
        /// and monitor set into it, and then applies the call data. It never returns null.
        /// </summary>
        private CGenericConnection updateConnection(string connectionId, Com com, Com com2)
        {
            CGenericConnection connection = null;

            if (!p_genericConnections.ContainsKey(connectionId))
            {
                connection = new CGenericConnection(m_domainGuid, m_UserGuid, connectionId);
                connection.m_connectionId = connectionId;
                connection.m_deviceNumber = m_Device;
                connection.m_domainGuid = m_domainGuid;
                connection.m_domainName = m_domainName;
                connection.m_monitorSet = m_monitorSet;
                p_genericConnections.Add(connectionId, connection);
            }
            else
            {
                connection = (CGenericConnection)p_genericConnections[connectionId];
            }
            updateConnectionInfo(com, com2, ref connection, false);
            return connection;
        }
        /// <summary>
        /// Like the overload above, except that an unknown key creates a connection only when
        /// canCreate is true. Otherwise it returns null without touching p_genericConnections or
        /// applying the call data.
        /// </summary>
        private CGenericConnection updateConnection(string connectionId, Com com, Com com2, bool canCreate)
        {
            CGenericConnection connection = null;

            if (!p_genericConnections.ContainsKey(connectionId))
            {
                if (canCreate)
                {
                    connection = new CGenericConnection(m_domainGuid, m_UserGuid, connectionId);
                    connection.m_connectionId = connectionId;
                    connection.m_deviceNumber = m_Device;
                    connection.m_domainGuid = m_domainGuid;
                    connection.m_domainName = m_domainName;
                    connection.m_monitorSet = m_monitorSet;
                    p_genericConnections.Add(connectionId, connection);
                    updateConnectionInfo(com, com2, ref connection, false);
                }
            }
            else
            {
                connection = (CGenericConnection)p_genericConnections[connectionId];
                updateConnectionInfo(com, com2, ref connection, false);
            }
            return connection;
        }
        /// <summary>
        /// Applies one call report to a connection: it sets the state and reason, keeps the
        /// m_Delivered and m_Held lists in line with the state, and fills the speaker slots from
        /// the remote parties. Only the comCall form of Com is read; any other form changes nothing
        /// except m_lastState.
        /// </summary>
        private void updateConnectionInfo(Com com, Com com2, ref CGenericConnection connection, bool isSupervision)
        {
            lock (connection)
            {
                // Saved before any change, so handlers can compare the previous state with the new
                // one.
                connection.m_lastState = connection.m_currentState;
                if (com.IsComCall())
                {
                    switch (com.comCall().status().IntValue)
                    {
                        case (int)ESatusChoice.delivered:
                            // For a delivered call, the state comes from the remote user's status
                            // through getUserStatus, and not from the call status.
                            connection.m_currentState = getUserStatus(com.comCall().remoteUser().status());
                            break;
                        case (int)ESatusChoice.inactive:
                        case (int)ESatusChoice.released:
                            connection.m_currentState = EConnectionState.eReleased;
                            break;
                        case (int)ESatusChoice.hold:
                            connection.m_currentState = EConnectionState.eHeld;
                            // Added to m_Held only once, however many hold reports arrive. The
                            // hold branch does not check isSupervision, so supervision connections
                            // can also enter m_Held.
                            if (!m_Held.Contains(connection))
                            {
                                m_Held.Add(connection);
                            }
                            break;
                        case (int)ESatusChoice.established:
                            connection.m_currentState = (EConnectionState.eEstablished);
                            break;
                        case (int)ESatusChoice.offered:
                            connection.m_currentState = (EConnectionState.eInitited);
                            // An offered call is the only place where the direction is set.
                            // Supervision connections are kept out of m_Delivered.
                            connection.m_connectionDirection = EConnectionDirection.eIncoming;
                            if (!isSupervision && !m_Delivered.Contains(connection))
                            {
                                m_Delivered.Add(connection);
                            }
                            break;
                    }
                    // The reason always comes from the remote user's status, whatever the call
                    // status is. Statuses that are not mapped give EStateReason.None.
                    connection.m_currentReason = getStateReason(com.comCall().remoteUser().status());

                    // Keeps m_Delivered holding only connections that are still offered, and,
                    // below, m_Held holding only held ones. A connection that moves from offered
                    // to established therefore leaves m_Delivered on the same report.
                    if (connection.m_currentState != EConnectionState.eInitited)
                    {
                        if (m_Delivered.Contains(connection))
                        {
                            m_Delivered.Remove(connection);
                        }
                    }

                    if (connection.m_currentState != EConnectionState.eHeld)
                    {
                        if (m_Held.Contains(connection))
                        {
                            m_Held.Remove(connection);
                        }
                    }

                    // The busy override comes after the list bookkeeping, so the lists follow the
                    // state derived from the call status, not eBusy.
                    if (connection.m_currentReason == EStateReason.eBusy)
                    {
                        connection.m_currentState = EConnectionState.eBusy;
                    }
                    if (com.ComCall.RemoteUser != null)
                    {
                        if (connection.m_Users != null && connection.m_Users[0] != null)
                        {
                            // When the remote number differs from the party already stored in slot
                            // 0, the reason is marked eRemoved before setSpeaker replaces that
                            // party. This overwrites the reason set from the remote status.
                            if (connection.m_Users[0].m_rawUserNumber != getRemoteUserNumber(com.ComCall.remoteUser()))
                            {
                                connection.m_currentReason = EStateReason.eRemoved;
                            }
                        }
                        CGenericUser user = connection.setSpeaker(0, m_domainGuid, connection.m_connectionDirection, getRemoteUserNumber(com.ComCall.remoteUser()));
                        // Only an Unlisted value of exactly 1 sets the flag; a missing field or
                        // any other value leaves it unchanged.
                        if (com.ComCall.RemoteUser.Identity.HasUnlisted() && com.ComCall.RemoteUser.Identity.Unlisted == 1)
                        {
                            user.m_IsRedList = true;
                        }
                        if (com.ComCall.RemoteUser.Identity.HasSNameAscii())
                        {
                            // The display name starts as the surname. When a non-blank given name
                            // is also present, it becomes the given name's first letter, a dot and
                            // the surname; for example, "Anna" and "Berg" give "A.Berg". With a
                            // blank surname, the given name alone is used. With no surname field,
                            // the name is cleared.
                            user.m_PbxName = ASCIIEncoding.ASCII.GetString(com.ComCall.RemoteUser.Identity.SNameAscii);

                            if (com.ComCall.RemoteUser.Identity.HasGNameAscii())
                            {
                                string pbxName = ASCIIEncoding.ASCII.GetString(com.ComCall.RemoteUser.Identity.GNameAscii);
                                if (!string.IsNullOrWhiteSpace(pbxName))
                                    user.m_PbxName = string.IsNullOrWhiteSpace(user.m_PbxName) ? pbxName : pbxName.Substring(0, 1) + "." + (user.m_PbxName ?? "");
                            }
                        }
                        else
                        {
                            user.m_PbxName = string.Empty;
                        }
                    }
                    if (com.comCall().HasRemoteUser2())
                    {
                        // Only a second remote party of type value 2 is processed. Type 9, and
                        // every other value, leaves the redirect and forward speakers untouched.
                        int iTypeValue = getRemoteUserType(com.comCall().remoteUser2());
                        if (iTypeValue != 9)
                        {
                            if (iTypeValue == 2)
                            {
                                CGenericUser user = null;
                                // The second party is stored as the last redirecting party on
                                // incoming calls and as the forwarded party otherwise. The
                                // direction used here is the one kept from earlier reports unless
                                // this report was an offer.
                                if (connection.m_connectionDirection == EConnectionDirection.eIncoming)
                                {
                                    user = connection.setLastRedirectedSpeaker(m_domainGuid, connection.m_connectionDirection, getRemoteUserNumber(com.ComCall.remoteUser2()));
                                }
                                else
                                {
                                    user = connection.setForwardedSpeaker(m_domainGuid, connection.m_connectionDirection, getRemoteUserNumber(com.ComCall.remoteUser2()));
                                }
                                if (com.ComCall.RemoteUser2.Identity.HasUnlisted() && com.ComCall.RemoteUser2.Identity.Unlisted == 1)
                                {
                                    user.m_IsRedList = true;
                                }
                                if (com.ComCall.RemoteUser2.Identity.HasSNameAscii())
                                {
                                    user.m_PbxName = ASCIIEncoding.ASCII.GetString(com.ComCall.RemoteUser2.Identity.SNameAscii);

                                    if (com.ComCall.RemoteUser2.Identity.HasGNameAscii())
                                    {
                                        string pbxName = ASCIIEncoding.ASCII.GetString(com.ComCall.RemoteUser2.Identity.GNameAscii);
                                        if (!string.IsNullOrWhiteSpace(pbxName))
                                            user.m_PbxName = string.IsNullOrWhiteSpace(user.m_PbxName) ? pbxName : pbxName.Substring(0, 1) + "." + (user.m_PbxName ?? "");
                                    }
                                }
                                else
                                {
                                    user.m_PbxName = string.Empty;
                                }
                            }
                        }
                    }

                    // The second Com, when given, supplies speaker slot 1 with the same unlisted
                    // and name rules as slot 0.
                    if (com2 != null && com2.comCall().RemoteUser != null)
                    {
                        CGenericUser user = connection.setSpeaker(1, m_domainGuid, connection.m_connectionDirection, getRemoteUserNumber(com2.comCall().remoteUser()));
                        if (com2.ComCall.RemoteUser.Identity.HasUnlisted() && com2.ComCall.RemoteUser.Identity.Unlisted == 1)
                        {
                            user.m_IsRedList = true;
                        }
                        if (com2.ComCall.RemoteUser.Identity.HasSNameAscii())
                        {
                            user.m_PbxName = ASCIIEncoding.ASCII.GetString(com2.ComCall.RemoteUser.Identity.SNameAscii);

                            if (com2.ComCall.RemoteUser.Identity.HasGNameAscii())
                            {
                                string pbxName = ASCIIEncoding.ASCII.GetString(com2.ComCall.RemoteUser.Identity.GNameAscii);
                                if (!string.IsNullOrWhiteSpace(pbxName))
                                    user.m_PbxName = string.IsNullOrWhiteSpace(user.m_PbxName) ? pbxName : pbxName.Substring(0, 1) + "." + (user.m_PbxName ?? "");
                            }
                        }
                        else
                        {
                            user.m_PbxName = string.Empty;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a separate connection for a supervised device and wraps it. The connection is not
        /// stored in p_genericConnections, so each call produces a new object.
        /// </summary>
        private CGenericConnectionSupervision updateSupervisionConnection(string connectionId, TelComArgument telCom)
        {
            CGenericConnection connection = null;
            CGenericConnectionSupervision sconnection;

            // The device number comes from the telecom argument's internal directory number, and
            // not from this device's own number.
            byte[] buffer = telCom.directoryNumber().internalNumber().ByteArrayValue;
            string sAsciiValue;
            ToolsBox.ByteToString(out sAsciiValue, ref buffer);

            connection = new CGenericConnection(m_domainGuid, m_UserGuid, connectionId);
            connection.m_connectionId = connectionId;
            connection.m_deviceNumber = sAsciiValue;
            connection.m_domainGuid = m_domainGuid;
            connection.m_domainName = m_domainName;
            // Passing true for isSupervision keeps the connection out of m_Delivered. Only com1 is
            // used, so speaker slot 1 is never filled.
            updateConnectionInfo(telCom.com1(), null, ref connection, true);
            sconnection = new CGenericConnectionSupervision(ref connection);
            return sconnection;
        }

        /// <summary>
        /// Translates the remote user status one to one into a state reason. Any status without a
        /// case returns EStateReason.None.
        /// </summary>
        private EStateReason getStateReason(RemoteUserStatus ru)
        {
            switch (ru.IntValue)
            {
                case (int)ERemoteUserStatus.ansByCOVR:
                    return EStateReason.eAnsByCOVR;
                case (int)ERemoteUserStatus.ansByDivert:
                    return EStateReason.eAnsByDivert;
                case (int)ERemoteUserStatus.busy:
                    return EStateReason.eBusy;
                case (int)ERemoteUserStatus.ansByLineService:
                    return EStateReason.eAnsByLineService;
                case (int)ERemoteUserStatus.ansByRCO:
                    return EStateReason.eAnsByRCO;
                case (int)ERemoteUserStatus.ansByService:
                    return EStateReason.eAnsByService;
                case (int)ERemoteUserStatus.ansByServiceCF:
                    return EStateReason.eAnsByServiceCF;
                case (int)ERemoteUserStatus.ansByServiceCFB:
                    return EStateReason.eAnsByServiceCFB;
                case (int)ERemoteUserStatus.ansByServiceCFNR:
                    return EStateReason.eAnsByServiceCFNR;
                case (int)ERemoteUserStatus.COVROK:
                    return EStateReason.eCOVROK;
                case (int)ERemoteUserStatus.deflRingingUser:
                    return EStateReason.eDefRingingUser;
                case (int)ERemoteUserStatus.divertedByCOVR:
                    return EStateReason.eDivertedByCOVR;
                case (int)ERemoteUserStatus.divertedByLineService:
                    return EStateReason.eDivertedByLineService;
                case (int)ERemoteUserStatus.doNotDisturb:
                    return EStateReason.eDoNotDisturbed;
                case (int)ERemoteUserStatus.noReply:
                    return EStateReason.eNoReply;
                case (int)ERemoteUserStatus.noReplyDefl:
                    return EStateReason.eNoReplyDefl;
                case (int)ERemoteUserStatus.ODRefusedByDest:
                    return EStateReason.eODRefusedByDest;
                case (int)ERemoteUserStatus.ODRefusedByOrig:
                    return EStateReason.eODRefusedByOrig;
                case (int)ERemoteUserStatus.redirectedByAttCallFwd:
                    return EStateReason.eRedirectedByAttCallFwd;
                case (int)ERemoteUserStatus.redirectedByService:
                    return EStateReason.eRedirectedByService;
                default:
                    return EStateReason.None;
            }
        }
    }
}
