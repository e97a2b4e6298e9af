/*
 * Keeps the per-device call state of a telephony server device and turns some of it into XML
 * events and call-log statistics. The constructors seed defaults, including m_LastError, which
 * onTelCom checks before each notification to decide whether to send a server failure event.
 * onPretelCom and onTelCom both lock on the instance itself, so the two notifications never run at
 * the same time for one device. onTelCom hands call-progress types to onDeviceTelCom and
 * supervision types to onSupervisionTelCom. Connection lookups read the p_telComs table by key,
 * and setSpeakerCallLogForStats fills a connection's alerting, answering, called, calling and
 * redirect log entries from its state and direction.
 */
using System;
using System.Threading;
using PopcV3.MODULEPOPC;
using PopcV3.Remote_Operations_Generic_ROS_PDUs;
using Telvirex.TWS.GenericClass;
using TWS_Logger;
using TWS_Constants;
using TWS_Database;
using TWS_Context;

namespace Telvirex.TWS.Server.VTI
{
    [Serializable]
    public partial class Device : CGenericDevice, IDevice, IGenericDevice
    {
        /// <summary>
        /// CODE de Site de l'équipement. Est utilisé pour Géolocaliser les Contacts.
        /// </summary>
        [NonSerialized]
        public int m_Site;
        /// <summary>
        /// CODE de Cluster de l'équipement. Est utilisé pour Géolocaliser les Contacts.
        /// </summary>
        [NonSerialized]
        public int m_Cluster;
        /// <summary>
        /// Indique que l'IHM est en auto answer ou non.
        /// </summary>
        public bool m_preOfferingAutoAnswer;
        /// <summary>
        /// Indique que la connexion disparue disparait lors du déconnectage.
        /// </summary>
        public bool m_disconnectAutoclear;
        /// <summary>
        /// Variables de PreTelCom.
        /// </summary>
        [NonSerialized]
        public PreTelComArgument m_pretelCom;
        /// <summary>
        /// Variable de stockage des connexions.
        /// </summary>
        [NonSerialized]
        private System.Collections.Hashtable p_telComs;
        /// <summary>
        /// Variable liée à l'évènement TelCom (Connexion Active).
        /// </summary>
        [NonSerialized]
        private TelComArgument p_activeTelCom;
        /// <summary>
        /// Variable liée à l'évènement TelCom (Connexion Entrante).
        /// </summary>
        [NonSerialized]
        private TelComArgument p_offeringTelCom;
        /// <summary>
        /// Variable liée à l'évènement VoiceOrder.
        /// </summary>
        [NonSerialized]
        public VoiceOrdersArgument m_voiceOrders;
        /// <summary>
        /// Variable d'entrée de connexion de l'équipement.
        /// </summary>
        [NonSerialized]
        public string m_fakeNumberIn;
        /// <summary>
        /// Variable de sortie de connexion de l'équipement.
        /// </summary>
        [NonSerialized]
        public string m_fakeNumberOut;
        /// <summary>
        /// Variables de stockage de démarage du codage UA.
        /// </summary>
        public string m_szIpVoice;
        /// <summary>
        /// These voice fields have no NonSerialized attribute, so serialization keeps them, unlike
        /// site, cluster and the call-state fields. The two registering constructors set them to
        /// the loopback address, port 1000, codec G711Mu and frame rate 20. The parameterless
        /// constructor leaves them at null and 0.
        /// </summary>
        public int m_iPortVoice;
        public string m_szCodec;
        public int m_frameRate;
        /// <summary>
        /// Variable liée à l'enregistremant préalable.
        /// </summary>
        [NonSerialized]
        public ROS m_pdu;
        /// <summary>
        /// Variable de stockage des utilisateurs d'intercom.
        /// </summary>
        [NonSerialized]
        public System.Collections.Hashtable m_intercomUsers;
        /// <summary>
        /// GetTelCom La méthode prends l'id de la telcom et renvoi l'objet TelCom correspondant.
        /// </summary>
        /// <param name="szCall"></param>
        /// <returns></returns>
        public PopcV3.MODULEPOPC.TelComArgument getTelcom(string szCall)
        {
            // Every asterisk is removed, not only the first one. A null szCall throws here on
            // IndexOf.
            if (szCall.IndexOf("*") >= 0)
            {
                //Retrait du joker * s'il y en a un.
                szCall = szCall.Replace("*", "");
            }
            // The first two characters are dropped after stripping, so "xy*42" becomes "xy42" and
            // then the key "42". A string shorter than two characters makes Substring throw
            // ArgumentOutOfRangeException.
            string id = szCall.Substring(2, szCall.Length - 2);
            // The Hashtable indexer returns null for an absent key, so an unknown call yields null
            // rather than an exception.
            return (PopcV3.MODULEPOPC.TelComArgument)p_telComs[id];
        }
        public PopcV3.MODULEPOPC.TelComArgument getTelcomByCCoId(string telcomId)
        {
            // Unlike getTelcom, the key is used as given, with no asterisk removal or prefix
            // stripping. An absent key yields null.
            return (PopcV3.MODULEPOPC.TelComArgument)p_telComs[telcomId];
        }
        public PopcV3.MODULEPOPC.TelComArgument getActiveTelCom()
        {
            // Returns the stored reference itself. No constructor here assigns it, so it starts as
            // null.
            return p_activeTelCom;
        }
        public PopcV3.MODULEPOPC.TelComArgument getOfferingTelCom()
        {
            // Works like getActiveTelCom, but for the incoming connection, and it also starts as
            // null.
            return p_offeringTelCom;
        }
        public Device()
        {
            // Sets only the voice order holder, the ROS PDU and the two auto flags. m_Site and
            // m_Cluster stay 0 instead of -1, the voice settings stay null and 0, and m_LastError
            // is left as the base class sets it.
            m_voiceOrders = new VoiceOrdersArgument();
            m_preOfferingAutoAnswer = true;
            m_disconnectAutoclear = false;
            m_pdu = new ROS();
        }
        /// <summary>
        /// l'Enregistrement d'un Device.
        /// </summary>
        /// <param name="szDevice"></param>
        /// <param name="domain"></param>
        /// <param name="deviceType"></param>
        public Device(string szDevice, CDomain domain, EServiceDeviceType deviceType, ref CGenericApplication genericApplication)
            : base(szDevice, domain, deviceType, ref genericApplication)
        {
            TWS_Logger.ClTrace.WriteLine("Device->Device({0}-{1})", szDevice, domain.Name);
            m_voiceOrders = new VoiceOrdersArgument();
            // Site and cluster start at -1 here, unlike the parameterless constructor, which
            // leaves them at 0.
            m_Site = -1;
            m_Cluster = -1;
            m_pdu = new ROS();
            m_preOfferingAutoAnswer = true;
            m_disconnectAutoclear = false;
            // Default voice endpoint and coding: loopback address, port 1000, codec name G711Mu
            // and a frame rate of 20.
            m_szIpVoice = "127.0.0.1";
            m_iPortVoice = 1000;
            m_szCodec = "G711Mu";
            m_frameRate = 20;
            // Starting from EServerErrorNone means the first onTelCom finds m_LastError different
            // from EServerFailure, so it sends a failure event.
            m_LastError = EServerError.EServerErrorNone;
        }
         /// <summary>
        /// L'enregistrement d'un User SIP
        /// </summary>
        /// <param name="user"></param>
        /// <param name="device"></param>
        /// <param name="domain"></param>
        /// <param name="genericApplication"></param>
        public Device(TWS_Database.CContact user, TWS_Database.CDevice device, TWS_Database.CDomain domain, ref CGenericApplication genericApplication)
            : base(user, device, domain, ref genericApplication)
        {
            // Uses the same defaults as the device-name constructor. Only the logged number
            // differs: it comes from the database device record instead of a name string.
            TWS_Logger.ClTrace.WriteLine("Device->Device({0}-{1})", device.Number, domain.Name);
            m_voiceOrders = new VoiceOrdersArgument();
            m_Site = -1;
            m_Cluster = -1;
            m_pdu = new ROS();
            m_preOfferingAutoAnswer = true;
            m_disconnectAutoclear = false;
            m_szIpVoice = "127.0.0.1";
            m_iPortVoice = 1000;
            m_szCodec = "G711Mu";
            m_frameRate = 20;
            m_LastError = EServerError.EServerErrorNone;
        }
        /// <summary>
        /// Methode de trace des exceptions.
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="source"></param>
        public override void writeException(Exception ex, string source)
        {
            // source is joined into the format string, while the device and the message fill {0}
            // and {1}. The event log entry is typed Error and also carries the exception source
            // and stack trace.
            TWS_Logger.ClTrace.WriteLine("CDevice({0})->" + source + "->Exception: {1}", m_Device, ex.Message);
            TWS_Logger.ClTraceEvt.WriteEvt("CDevice({0})->" + source + "->Exception:: {1}\n{2}\n{3}", System.Diagnostics.EventLogEntryType.Error, m_Device, ex.Message, ex.Source, ex.StackTrace);
        }
        /// <summary>
        /// Methode renvoyant le XML d'un voice order.
        /// </summary>
        /// <param name="App"></param>
        /// <returns></returns>
        public override string getXMLVoiceOrderEvent(String App)
        {
            string xml = null;

            // If anything throws, the exception is logged and the partly built string is returned,
            // or null if the first assignment never ran.
            try
            {
                xml = "<TWS_SERVER>";
                xml += "<To>" + App + "</To>";
                xml += "<Type>VoiceOrder</Type>";
                // MainDevice and Device both carry this device's number. A null field value
                // concatenates as an empty element.
                xml += "<MainDevice>" + this.m_Device + "</MainDevice>";
                xml += "<Device>" + this.m_Device + "</Device>";
                // The voice-order and distant-media values are read as the device holds them at
                // call time.
                xml += "<voCommand>" + m_voCommand + "</voCommand>";
                xml += "<distantNetwork>" + m_distantNetwork + "</distantNetwork>";
                xml += "<distantRTPTsapId>" + m_distantRTPTsapId + "</distantRTPTsapId>";
                xml += "<distantRTCPTsapId>" + m_distantRTCPTsapId + "</distantRTCPTsapId>";
                xml += "<distantcodageType>" + m_distantcodageType + "</distantcodageType>";
                xml += "<distantcodageSubType>" + m_distantcodageSubType + "</distantcodageSubType>";
                xml += "<distantframesNumber>" + m_distantframesNumber + "</distantframesNumber>";
                xml += "</TWS_SERVER>";
            }
            catch (Exception ex)
            {
                writeException(ex, "getXMLVoiceOrderEvent");
            }
            return xml;
        }
        /// <summary>
        /// Methode renvoyant le XML d'un envoi de Touche decimale.
        /// </summary>
        /// <param name="App"></param>
        /// <returns></returns>
        public override string getXMLVoiceOrderDTMFEvent(String App)
        {
            string xml = null;

            // Unlike getXMLVoiceOrderEvent there is no try block, so any exception reaches the
            // caller. The command is always the literal dtmf, and the key value comes from
            // m_voDTMFEvent.
            xml = "<TWS_SERVER>";
            xml += "<To>" + App + "</To>";
            xml += "<Type>VoiceOrder</Type>";
            xml += "<MainDevice>" + this.m_Device + "</MainDevice>";
            xml += "<Device>" + this.m_Device + "</Device>";
            xml += "<voCommand>dtmf</voCommand>";
            xml += "<value>" + m_voDTMFEvent + "</value>";
            xml += "</TWS_SERVER>";
            return xml;
        }

        public void onPretelCom(PreTelComArgument pretelCom)
        {
            TWS_Logger.ClTrace.WriteLine("CDevice({0})-onPretelCom->Start({1})", m_Device, System.DateTime.Now.ToString());
            bool mon = false;
            try
            {
                // Monitor.Enter with the ref flag sets mon only once the lock is held, so the
                // finally block exits the monitor only if it was taken. onTelCom locks the same
                // object, so the two handlers run one at a time.
                Monitor.Enter(this, ref mon);

                // A null pretelCom throws here with no catch, so the exception leaves the method
                // after the lock is released.
                TWS_Logger.ClTrace.WriteLine("CDevice({0})-onPretelCom({1}->Enter({2})", m_Device, pretelCom.telComType().IntValue, System.DateTime.Now.ToString());
                // A new argument is filled through SetValue and stored, so m_pretelCom is not the
                // caller's object. Each call replaces the previous one.
                m_pretelCom = new PreTelComArgument();
                m_pretelCom.SetValue(pretelCom);
            }
            finally
            {
                if (mon)
                {
                    Monitor.Exit(this);
                }
            }
        }
        /// <summary>
        /// Methode de notification des évènements TelCom.
        /// </summary>
        /// <param name="telCom"></param>
        /// <param name="deviceType"></param>
        public void onTelCom(PopcV3.MODULEPOPC.TelComArgument telCom, EServiceDeviceType deviceType)
        {
            TWS_Logger.ClTrace.WriteLine("CDevice({0})-onTelCom({1}->Start({2})", m_Device, telCom.telComType().IntValue, System.DateTime.Now.ToString());
            // This check runs before the lock, on each notification. While m_LastError differs
            // from EServerFailure, a failure event is sent first.
            if (m_LastError != EServerError.EServerFailure)
                WebClientSendServerErrorEvent(EServerError.EServerFailure);
            bool mon = false;
            try
            {
                // Takes the same instance lock as onPretelCom and holds it for the whole dispatch.
                Monitor.Enter(this, ref mon);
                TWS_Logger.ClTrace.WriteLine("CDevice({0})-onTelCom({1}->Enter({2})", m_Device, telCom.telComType().IntValue, System.DateTime.Now.ToString());

                // Handler exceptions are logged and swallowed, so the Stop trace is still written
                // and the lock is released normally.
                try
                {
                    // Alerting, connecting, active and release go to onDeviceTelCom with the
                    // device type, and the two supervision types go to onSupervisionTelCom. Any
                    // other type matches no case and is ignored.
                    switch (telCom.telComType().IntValue)
                    {
                        case (int)MODULEPOPC.MODULEPOPC_TelCom.mt_alerting:
                        case (int)MODULEPOPC.MODULEPOPC_TelCom.mt_connecting:
                        case (int)MODULEPOPC.MODULEPOPC_TelCom.mt_active:
                        case (int)MODULEPOPC.MODULEPOPC_TelCom.mt_release:
                            onDeviceTelCom(telCom, deviceType);
                            break;
                        case (int)MODULEPOPC.MODULEPOPC_TelCom.mt_supervisionEvt:
                        case (int)MODULEPOPC.MODULEPOPC_TelCom.mt_supervisionRelEvt:
                            onSupervisionTelCom(telCom);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    writeException(ex, "onTelCom");
                }
                TWS_Logger.ClTrace.WriteLine("CDevice({0})-onTelCom({1}->Stop({2})", m_Device, telCom.telComType().IntValue, System.DateTime.Now.ToString());
            }
            finally
            {
                if (mon)
                {
                    Monitor.Exit(this);
                }
            }
        }

        /// <summary>
        /// Méthode de mise a jour des statistiques pour les connexions.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="telCom"></param>
        public void updateConnectionCallAction(CGenericConnection connection, PopcV3.MODULEPOPC.TelComArgument telCom)
        { }
        /// <summary>
        /// Methode de notification pour les statistiques en speaker.
        /// </summary>
        /// <param name="connection"></param>
        public void setSpeakerCallLogForStats(ref CGenericConnection connection)
        {
            //Appel en cours ? Update du stop
            if (connection.m_currentState == EConnectionState.EConnectionStateConnected)
            {
                // The connection is passed by ref but never reassigned; only its log setters are
                // called. In the Connected state the alerting entry is logged. An outgoing call
                // uses this device's number and an incoming call uses the first user's public
                // number. Nothing is logged when the user array is null, empty or starts with
                // null.
                if (connection.m_connectionDirection == EConnectionDirection.EConnectionDirectionOutgoing)
                    connection.setAltertingSpeakerCallLog(this.m_domainGuid, connection.m_connectionDirection, this.m_Device);
                else if ((connection.m_connectionDirection == EConnectionDirection.EConnectionDirectionIncoming) && (connection.m_Users != null) &&
                    (connection.m_Users.Length > 0) && (connection.m_Users[0] != null))
                    connection.setAltertingSpeakerCallLog(this.m_domainGuid, connection.m_connectionDirection, connection.m_Users[0].m_publicUserNumber);
            }
            //Connexion etablie ?
            if (connection.m_currentState == EConnectionState.EConnectionStateEstablished)
            {
                // The Established state logs the answering entry, with the same choice of number
                // as the alerting entry above.
                if (connection.m_connectionDirection == EConnectionDirection.EConnectionDirectionOutgoing)
                    connection.setAnsweringSpeakerCallLog(this.m_domainGuid, connection.m_connectionDirection, this.m_Device);
                else if ((connection.m_connectionDirection == EConnectionDirection.EConnectionDirectionIncoming) && (connection.m_Users != null) &&
                    (connection.m_Users.Length > 0) && (connection.m_Users[0] != null))
                    connection.setAnsweringSpeakerCallLog(this.m_domainGuid, connection.m_connectionDirection, connection.m_Users[0].m_publicUserNumber);
            }
            // Both Connected and Established then fill the called and calling entries. Any other
            // state or direction writes nothing in the whole method.
            if ((connection.m_currentState == EConnectionState.EConnectionStateConnected) || (connection.m_currentState == EConnectionState.EConnectionStateEstablished))
            {
                if (connection.m_connectionDirection == EConnectionDirection.EConnectionDirectionOutgoing)
                {
                    // For an outgoing call, a redirected user, when set, is logged both as last
                    // redirected and as called; otherwise called is this device. For example,
                    // Connected, no redirect, first user U gives alerting = this device, called =
                    // this device and calling = U's number.
                    if (connection.genericLastRedirectedUser != null)
                    {
                        connection.setLastRedirectedSpeakerCallLog(this.m_domainGuid, connection.m_connectionDirection, connection.genericLastRedirectedUser.m_publicUserNumber);
                        connection.setCalledSpeakerCallLog(this.m_domainGuid, connection.m_connectionDirection, connection.genericLastRedirectedUser.m_publicUserNumber);
                    }
                    else
                        connection.setCalledSpeakerCallLog(this.m_domainGuid, connection.m_connectionDirection, this.m_Device);
                    // The calling entry is set only when a first user exists; otherwise it is left
                    // untouched.
                    if ((connection.m_Users != null) && (connection.m_Users.Length > 0) && (connection.m_Users[0] != null))
                        connection.setCallingSpeakerCallLog(this.m_domainGuid, connection.m_connectionDirection, connection.m_Users[0].m_publicUserNumber);
                }
                else if (connection.m_connectionDirection == EConnectionDirection.EConnectionDirectionIncoming)
                {
                    // For an incoming call, the called entry comes from the redirected user if one
                    // is set, else from the first user if present.
                    if (connection.genericLastRedirectedUser != null)
                    {
                        connection.setLastRedirectedSpeakerCallLog(this.m_domainGuid, connection.m_connectionDirection, connection.genericLastRedirectedUser.m_publicUserNumber);
                        connection.setCalledSpeakerCallLog(this.m_domainGuid, connection.m_connectionDirection, connection.genericLastRedirectedUser.m_publicUserNumber);
                    }
                    else if ((connection.m_Users != null) && (connection.m_Users.Length > 0) && (connection.m_Users[0] != null))
                        connection.setCalledSpeakerCallLog(this.m_domainGuid, connection.m_connectionDirection, connection.m_Users[0].m_publicUserNumber);
                    // The calling entry for an incoming call is always this device, whatever the
                    // user array holds.
                    connection.setCallingSpeakerCallLog(this.m_domainGuid, connection.m_connectionDirection, this.m_Device);
                }
            }
        }
    }
}
