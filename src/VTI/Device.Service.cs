/*
 * Builds and sends service-connection and service-release requests for one device as ROS PDUs, and
 * decodes fields of the device's current voice orders. The three connect senders follow the same
 * steps. Each fills a ServiceCxArgument with the device number and password, chooses a media
 * layout from the PBX version or from the stored phone settings, and writes opcode and argument
 * into the shared m_pdu. It then hands m_pdu to the provider while holding a lock on it.
 * SendServiceLib releases the device through the old or the current provider, chosen by the
 * pending action, and then removes the device from that provider. The remaining properties read
 * the voice-order command and turn DTMF digit bytes from m_voiceOrders into strings.
 */
using System;

using System.ServiceModel;
using System.Threading;

using Telvirex.TWS.GenericClass;

using PopcV3.Remote_Operations_Generic_ROS_PDUs;
using PopcV3.MODULEPOPC;


using TWS_Constants;
using TWS_Logger;



namespace Telvirex.TWS.Server.VTI
{
    #region "Device"

    public partial class Device : CGenericDevice, IDevice
    {
        /// <summary>
        /// Read from the controller parameter TWS_VTIXML-IntercomSupervisionONLY on first access,
        /// defaulting to false when the parameter is absent. Later reads return the value held in
        /// the nullable backing field without asking the controller again.
        /// </summary>
        public static bool VTIXMLCallSupervisionOfIntercomOnly
        {
            get
            {
                if (!m_VTIXMLCallSupervisionOfIntercomOnly.HasValue)
                    m_VTIXMLCallSupervisionOfIntercomOnly = TWS_Context.CContext.Controllers.Parameters.GetValue<bool>("TWS_VTIXML-IntercomSupervisionONLY", false);
                
                return m_VTIXMLCallSupervisionOfIntercomOnly.Value;
            }
        }

        /// <summary>
        /// Sends a service-connection request through the admin channel. Errors are logged and
        /// swallowed, so the caller gets neither a result nor an exception. FramesNumber and
        /// EncType reach the PDU only on the legacy branch, when the PBX version is 1280 or lower.
        /// Above that version, a fixed codec entry is sent instead.
        /// </summary>
        public void SendServiceCx(string szIpDev, string szIpRTP, int RTPPORT, int RTCPPORT, int FramesNumber, int EncType)
        {
            try
            {
                string sDevPassword = getMyPassword();

                TWS_Logger.ClTrace.WriteLine("VTIControl->SendServiceCx({0},{1},{2},{3},{4},{5},{6})", m_Device, szIpDev, szIpRTP, RTPPORT, RTCPPORT, FramesNumber, EncType);

                ServiceCxArgument serviceCxarg = new ServiceCxArgument();

                // The test is strictly greater than 1280, so a version of exactly 1280 takes the
                // legacy branch here. SendServiceCxCTI tests >= and sends the new layout for the
                // same version.
                if (this.m_PbxVersion > 1280)
                {
                    serviceCxarg.versionNumber().SetValue(this.m_PbxVersion);

                    // The buffer is sized to one byte per character of the device number.
                    byte[] bDev = new byte[m_Device.Length];
                    ToolsBox.StringToByte(m_Device, ref bDev);
                    serviceCxarg.directoryNumber().internalNumber().SetValue(bDev);

                    // The password goes into a fixed four-byte buffer here, whereas
                    // SendServiceCxCTI sizes its buffer to the password length.
                    byte[] bPdev = new byte[4];
                    ToolsBox.StringToByte(sDevPassword, ref bPdev);
                    serviceCxarg.password().SetValue(bPdev);

                    // Supervision is marked not present and the RTP DTMF payload as not sent.
                    // SendServiceCxPhone sets the opposite for both.
                    serviceCxarg.variousParameters().SupervisionParams.Mode = (int)EMPOPC.EMMode.notPresent;

                    serviceCxarg.variousParameters().RtpPayloadDTMF.RtpPayloadHandling = (int)EMMODULEPOPC.EMRtpPayloadHandling.notsent;

                    // The new-style media element is added to the newMediaIP list first and filled
                    // afterwards. Each nested element below follows the same NewElement, Add, then
                    // SetValue order.
                    NewMediaIPData elemNewMediaIPData = serviceCxarg.newMediaIP().NewElement();
                    serviceCxarg.newMediaIP().Add(elemNewMediaIPData);
                    byte[] bFrame = new byte[4];
                    ToolsBox.IpToByte(szIpRTP, ref bFrame);
                    elemNewMediaIPData.distantNetwork().SetValue(bFrame);
                    elemNewMediaIPData.distantRTPTsapId().SetValue(RTPPORT);
                    elemNewMediaIPData.distantRTCPTsapId().SetValue(RTCPPORT);

                    // A single fixed codec entry: law type 0, default mode, G.711 A-law with the
                    // g721_32 sub-law, and flags 0.
                    EncodingParamsData encoding = elemNewMediaIPData.encodingParams().NewElement();
                    elemNewMediaIPData.encodingParams().Add(encoding);

                    encoding.encodingLawType().SetValue(0);
                    encoding.encodingLawMode().SetValue((int)EMMODULEPOPC.EMCodingLawMode.defaultMode);
                    encoding.encodingLaw().SetValue((int)EMMODULEPOPC.EMCodingLaw.g711alaw);

                    EncodingSubLawData encSubLawData = encoding.encodingSubLaw().NewElement();
                    encoding.encodingSubLaw().Add(encSubLawData);
                    encSubLawData.SetValue((int)EMMODULEPOPC.EMEncodingSubLaw.g721_32);

                    encoding.flags().SetValue(0);

                    // Two frame-rate entries with the values 1 and 2, whatever the variable names
                    // suggest.
                    FrameRateData framerate50 = encoding.frameRate().NewElement();
                    encoding.frameRate().Add(framerate50);
                    framerate50.SetValue(1);
                    FrameRateData framerate60 = encoding.frameRate().NewElement();
                    encoding.frameRate().Add(framerate60);
                    framerate60.SetValue(2);
                }
                else
                {
                    // Legacy layout: the version field is forced to 0, and the caller's encoding
                    // type and frame count go into one old-style mediaIP element.
                    serviceCxarg.versionNumber().SetValue(0);

                    byte[] bPdev = new byte[4];
                    ToolsBox.StringToByte(sDevPassword, ref bPdev);
                    serviceCxarg.password().SetValue(bPdev);

                    byte[] bDev = new byte[m_Device.Length];
                    ToolsBox.StringToByte(m_Device, ref bDev);
                    serviceCxarg.directoryNumber().internalNumber().SetValue(bDev);

                    MediaIPData MediaIPelem = serviceCxarg.mediaIP().NewElement();
                    MediaIPelem.codageType().SetValue(EncType);

                    MediaIPelem.framesNumber().SetValue(FramesNumber);
                    byte[] bFrame = new byte[4];
                    ToolsBox.IpToByte(szIpRTP, ref bFrame);
                    MediaIPelem.distantNetwork().SetValue(bFrame);
                    MediaIPelem.distantRTPTsapId().SetValue(RTPPORT);
                    MediaIPelem.distantRTCPTsapId().SetValue(RTCPPORT);

                    // Unlike the new layout, this element is filled completely and added last,
                    // cast to the sequence element type that Add expects.
                    serviceCxarg.mediaIP().Add((MediaIPDataSeqOf3._element_)MediaIPelem);
                }

                //ROS m_pdu begin
                Boolean LockToken = false;
                // m_pdu is one reusable invoke PDU shared by every send method in this file. The
                // lock keeps setting the opcode, setting the argument and sending together, so
                // another thread cannot replace the argument between SetValue and the send.
                try
                {
                    // This overload sets LockToken only once the lock is actually held, so the
                    // finally block exits only a lock that was taken.
                    Monitor.Enter(m_pdu, ref LockToken);

                    m_pdu.Invoke.opcode().SetValue(serviceCxValue_object.operationCode);
                    m_pdu.Invoke.argument().SetValue(serviceCxarg);

                    // The admin send's return value is discarded and the PDU is not printed,
                    // unlike the other senders.
                    m_provider.SendAdminPDU(m_pdu);
                }
                finally
                {
                    if (LockToken) Monitor.Exit(m_pdu);
                }

                //ROS  m_pdu end
            }
            catch (Exception exc)
            {
                CLogger.Error(exc, true);
            }
        }

        /// <summary>
        /// Appends three codec entries to the given media element, in this order. First, G.711
        /// mu-law with an A-law sub-law. Second, G.711 mu-law with the coderegA sub-law. Third,
        /// G.723 with the iTU_G_7234E sub-law. The first two list frame rates 20 and 30, and the
        /// third also lists 40. MediaIP itself is never reassigned; only its encodingParams list
        /// grows.
        /// </summary>
        public void encodeMediaIP(ref NewMediaIPData MediaIP, string codec)
        {
            EncodingParamsData encoding = MediaIP.encodingParams().NewElement();
            MediaIP.encodingParams().Add(encoding);

            encoding.encodingLawType().SetValue(0);
            encoding.encodingLawMode().SetValue((int)EMMODULEPOPC.EMCodingLawMode.defaultMode);
            encoding.encodingLaw().SetValue((int)EMMODULEPOPC.EMCodingLaw.g711mulaw);

            EncodingSubLawData encSubLawData = encoding.encodingSubLaw().NewElement();
            encoding.encodingSubLaw().Add(encSubLawData);
            encSubLawData.SetValue((int)EMMODULEPOPC.EMEncodingSubLaw.g711alaw);

            encoding.flags().SetValue(0);

            FrameRateData framerate50 = encoding.frameRate().NewElement();
            encoding.frameRate().Add(framerate50);
            framerate50.SetValue(20);
            FrameRateData framerate60 = encoding.frameRate().NewElement();
            encoding.frameRate().Add(framerate60);
            framerate60.SetValue(30);
            // The encoding variable is reused for the next entry. Each NewElement and Add pair
            // creates a separate entry in the list.
            encoding = MediaIP.encodingParams().NewElement();
            MediaIP.encodingParams().Add(encoding);

            encoding.encodingLawType().SetValue(0);
            encoding.encodingLawMode().SetValue((int)EMMODULEPOPC.EMCodingLawMode.defaultMode);
            encoding.encodingLaw().SetValue((int)EMMODULEPOPC.EMCodingLaw.g711mulaw);

            encSubLawData = encoding.encodingSubLaw().NewElement();
            encoding.encodingSubLaw().Add(encSubLawData);
            encSubLawData.SetValue((int)EMMODULEPOPC.EMEncodingSubLaw.coderegA);

            encoding.flags().SetValue(0);

            framerate50 = encoding.frameRate().NewElement();
            encoding.frameRate().Add(framerate50);
            framerate50.SetValue(20);
            framerate60 = encoding.frameRate().NewElement();
            encoding.frameRate().Add(framerate60);
            framerate60.SetValue(30);
            encoding = MediaIP.encodingParams().NewElement();
            MediaIP.encodingParams().Add(encoding);

            encoding.encodingLawType().SetValue(0);
            encoding.encodingLawMode().SetValue((int)EMMODULEPOPC.EMCodingLawMode.defaultMode);
            encoding.encodingLaw().SetValue((int)EMMODULEPOPC.EMCodingLaw.g723);

            encSubLawData = encoding.encodingSubLaw().NewElement();
            encoding.encodingSubLaw().Add(encSubLawData);
            encSubLawData.SetValue((int)EMMODULEPOPC.EMEncodingSubLaw.iTU_G_7234E);

            encoding.flags().SetValue(0);

            framerate50 = encoding.frameRate().NewElement();
            encoding.frameRate().Add(framerate50);
            framerate50.SetValue(20);
            framerate60 = encoding.frameRate().NewElement();
            encoding.frameRate().Add(framerate60);
            framerate60.SetValue(30);
            // Only the G.723 entry carries the third rate, 40.
            FrameRateData framerate40 = encoding.frameRate().NewElement();
            encoding.frameRate().Add(framerate40);
            framerate40.SetValue(40);
        }

        /// <summary>
        /// Registers the device as a phone, using its stored voice address, port and codec, and
        /// returns the admin send result. The result stays 0 when an exception prevents the send.
        /// Otherwise it is the provider's value, and -1 is also printed as an error PDU.
        /// </summary>
        public long SendServiceCxPhone()
        {
            long lRet = 0;
            try
            {
                string sDevPassword = getMyPassword();
                TWS_Logger.ClTrace.WriteLine("CDevice->getMyPassword({0}-{1})", m_Device, "****");

                // These values come from the device's fields, not from parameters, so they must be
                // set before this call.
                string szIpRTP = m_szIpVoice;
                int RTPPORT = m_iPortVoice;
                string sCodec = m_szCodec;
                TWS_Logger.ClTrace.WriteLine("VTIControl->SendServiceCxPhone({0}-{1}-{2}-{3})", m_Device, szIpRTP, RTPPORT, m_szCodec);
                ServiceCxArgument serviceCxarg = new ServiceCxArgument();

                // The version is sent as stored, with no threshold check, and the new media layout
                // is always used.
                serviceCxarg.versionNumber().SetValue(m_PbxVersion);

                byte[] bDev = new byte[m_Device.Length];
                ToolsBox.StringToByte(m_Device, ref bDev);
                serviceCxarg.directoryNumber().internalNumber().SetValue(bDev);

                byte[] bPdev = new byte[4];
                ToolsBox.StringToByte(sDevPassword, ref bPdev);
                serviceCxarg.password().SetValue(bPdev);

                // Supervision exists and the RTP DTMF payload is sent, the reverse of the other
                // connect requests.
                serviceCxarg.variousParameters().SupervisionParams.Mode = (int)EMPOPC.EMMode.exist;

                serviceCxarg.variousParameters().RtpPayloadDTMF.RtpPayloadHandling = (int)EMMODULEPOPC.EMRtpPayloadHandling.sent;

                NewMediaIPData elemNewMediaIPData = serviceCxarg.newMediaIP().NewElement();
                serviceCxarg.newMediaIP().Add(elemNewMediaIPData);
                byte[] bFrame = new byte[4];
                ToolsBox.IpToByte(szIpRTP, ref bFrame);
                elemNewMediaIPData.distantNetwork().SetValue(bFrame);
                elemNewMediaIPData.distantRTPTsapId().SetValue(RTPPORT);
                // The RTCP port is the RTP port plus one; for example, voice port 5000 gives RTCP
                // port 5001.
                elemNewMediaIPData.distantRTCPTsapId().SetValue(RTPPORT + 1);

                // A null m_szCodec makes ToUpper throw here. The catch logs the exception and the
                // method returns 0 without sending.
                encodeMediaIP(ref elemNewMediaIPData, sCodec.ToUpper());

                //ROS m_pdu begin
                Boolean LockToken = false;
                try
                {
                    Monitor.Enter(m_pdu, ref LockToken);

                    m_pdu.Invoke.opcode().SetValue(serviceCxValue_object.operationCode);
                    m_pdu.Invoke.argument().SetValue(serviceCxarg);
                    lRet = m_provider.SendAdminPDU(m_pdu);
                    // The PDU is printed as Out after every send, and printed a second time as Err
                    // when the provider returns -1.
                    DevicePrintPdu(m_pdu, "Out");
                    if (lRet == -1)
                        DevicePrintPdu(m_pdu, "Err");
                }
                finally
                {
                    if (LockToken) Monitor.Exit(m_pdu);
                }

                //ROS  m_pdu end
            }
            catch (Exception exc)
            {
                CLogger.Error(exc, true);
            }

            return lRet;
        }

        /// <summary>
        /// Connects the device for CTI control through the provider's normal send path. When
        /// allwaysSend is false, nothing is sent unless the provider status is connected. When it
        /// is true, the send goes ahead in any status.
        /// </summary>
        public void SendServiceCxCTI(bool allwaysSend)
        {
            long lRet;
            try
            {
                // The password is fetched before the status check, so it is retrieved even when
                // the method returns early.
                string sDevPassword = getMyPassword();
                TWS_Logger.ClTrace.WriteLine("CDevice->getMyPassword({0}-{1})", m_Device, "****");

                if ((m_provider.m_Status != TWS_Constants.EProviderStatus.connected) && (!allwaysSend))
                    return;

                TWS_Logger.ClTrace.WriteLine("CDevice->SendServiceCxCTI({0}-{1})", m_cpNumber, m_Device);
                ServiceCxArgument serviceCxarg = new ServiceCxArgument();

                // The test is >= here. For example, version 1280 sends versionNumber 1280 with the
                // new layout, where SendServiceCx would send 0 and the legacy layout.
                if (this.m_PbxVersion >= 1280)
                {
                    serviceCxarg.versionNumber().SetValue(m_PbxVersion);

                    byte[] bDev = new byte[m_Device.Length];
                    ToolsBox.StringToByte(m_Device, ref bDev);
                    serviceCxarg.directoryNumber().internalNumber().SetValue(bDev);

                    // The buffer is sized to the password length, so the whole password is copied
                    // rather than a fixed four bytes.
                    byte[] bPdev = new byte[sDevPassword.Length];
                    ToolsBox.StringToByte(sDevPassword, ref bPdev);
                    serviceCxarg.password().SetValue(bPdev);

                    serviceCxarg.variousParameters().SupervisionParams.Mode = (int)EMPOPC.EMMode.notPresent;

                    serviceCxarg.variousParameters().RtpPayloadDTMF.RtpPayloadHandling = (int)EMMODULEPOPC.EMRtpPayloadHandling.notsent;

                    NewMediaIPData elemNewMediaIPData = serviceCxarg.newMediaIP().NewElement();
                    serviceCxarg.newMediaIP().Add(elemNewMediaIPData);
                    byte[] bFrame = new byte[4];
                    ToolsBox.IpToByte("0.0.0.0", ref bFrame);
                    elemNewMediaIPData.distantNetwork().SetValue(bFrame);
                    elemNewMediaIPData.distantRTPTsapId().SetValue(0);
                    elemNewMediaIPData.distantRTCPTsapId().SetValue(0);

                    EncodingParamsData encoding = elemNewMediaIPData.encodingParams().NewElement();
                    elemNewMediaIPData.encodingParams().Add(encoding);

                    encoding.encodingLawType().SetValue(0);
                    encoding.encodingLawMode().SetValue((int)EMMODULEPOPC.EMCodingLawMode.defaultMode);
                    encoding.encodingLaw().SetValue((int)EMMODULEPOPC.EMCodingLaw.g711alaw);

                    EncodingSubLawData encSubLawData = encoding.encodingSubLaw().NewElement();
                    encoding.encodingSubLaw().Add(encSubLawData);
                    encSubLawData.SetValue((int)EMMODULEPOPC.EMEncodingSubLaw.g721_32);

                    encoding.flags().SetValue(0);

                    FrameRateData framerate50 = encoding.frameRate().NewElement();
                    encoding.frameRate().Add(framerate50);
                    framerate50.SetValue(1);
                    FrameRateData framerate60 = encoding.frameRate().NewElement();
                    encoding.frameRate().Add(framerate60);
                    framerate60.SetValue(2);
                }
                else
                {
                    // The legacy layout here carries only version 0, the password and the number,
                    // with no media element at all.
                    serviceCxarg.versionNumber().SetValue(0);

                    byte[] bPdev = new byte[sDevPassword.Length];
                    ToolsBox.StringToByte(sDevPassword, ref bPdev);
                    serviceCxarg.password().SetValue(bPdev);

                    byte[] bDev = new byte[m_Device.Length];
                    ToolsBox.StringToByte(m_Device, ref bDev);
                    serviceCxarg.directoryNumber().internalNumber().SetValue(bDev);
                }

                //ROS m_pdu begin
                Boolean LockToken = false;
                try
                {
                    Monitor.Enter(m_pdu, ref LockToken);

                    m_pdu.Invoke.opcode().SetValue(serviceCxValue_object.operationCode);
                    m_pdu.Invoke.argument().SetValue(serviceCxarg);
                    // SendPDU is used, not SendAdminPDU. The result is only used to decide the Err
                    // printout and is not returned.
                    lRet = m_provider.SendPDU(m_pdu);
                    DevicePrintPdu(m_pdu, "Out");
                    if (lRet == -1)
                        DevicePrintPdu(m_pdu, "Err");
                }
                finally
                {
                    if (LockToken) Monitor.Exit(m_pdu);
                }

                //ROS  m_pdu end
            }
            catch (Exception exc)
            {
                // Exceptions are traced with the device and message, then logged, and are not
                // rethrown.
                TWS_Logger.ClTrace.WriteLine("CDevice{0}->SendServiceCx()->Exception: {1}", m_Device, exc.Message);
                CLogger.Error(exc, true);
            }
        }

        /// <summary>
        /// Releases the device: marks its number free, sends ServiceLib, then removes the device
        /// from the provider the request went through.
        /// </summary>
        public void SendServiceLib()
        {
            long lRet;
            try
            {
                TWS_Logger.ClTrace.WriteLine("VTIControl->SendServiceLibC {0}", m_Device);

                ServiceLibArgument serviceLibarg = new ServiceLibArgument();

                byte[] bDev = new byte[m_Device.Length];
                ToolsBox.StringToByte(m_Device, ref bDev);
                serviceLibarg.mainDirectoryNumber().internalNumber().SetValue(bDev);
                // The same number fills both the main and the plain directory number.
                serviceLibarg.directoryNumber().internalNumber().SetValue(bDev);

                // The free status is set before the provider is chosen, so both paths send an
                // identical argument.
                serviceLibarg.serviceLibStatus().SetValue((int)EMMODULEPOPC.EMserviceLibStatus.free);

                // During a Move, the release goes to m_oldProvider. Every other action sends it
                // through the current provider.
                if (m_currentAction == TWS_Constants.EDeviceAction.Move)
                {
                    //ROS m_pdu begin
                    Boolean LockToken = false;
                    try
                    {
                        Monitor.Enter(m_pdu, ref LockToken);

                        m_pdu.Invoke.opcode().SetValue(serviceLibValue_object.operationCode);
                        m_pdu.Invoke.argument().SetValue(serviceLibarg);
                        lRet = m_oldProvider.SendPDU(m_pdu);
                        DevicePrintPdu(m_pdu, "Out");
                        if (lRet == -1)
                            DevicePrintPdu(m_pdu, "Err");
                        // Removal runs even when the send returned -1. It happens inside the lock,
                        // so no other send on m_pdu can slip in before the device is dropped.
                        m_oldProvider.RemoveDevice(m_Device);
                    }
                    finally
                    {
                        if (LockToken) Monitor.Exit(m_pdu);
                    }

                    //ROS  m_pdu end
                }
                else
                {
                    //ROS m_pdu begin
                    Boolean LockToken = false;
                    try
                    {
                        Monitor.Enter(m_pdu, ref LockToken);

                        m_pdu.Invoke.opcode().SetValue(serviceLibValue_object.operationCode);
                        m_pdu.Invoke.argument().SetValue(serviceLibarg);
                        lRet = m_provider.SendPDU(m_pdu);
                        DevicePrintPdu(m_pdu, "Out");
                        if (lRet == -1)
                            DevicePrintPdu(m_pdu, "Err");
                        // As on the Move path, the device is removed whatever the send returned.
                        m_provider.RemoveDevice(m_Device);
                    }
                    finally
                    {
                        if (LockToken) Monitor.Exit(m_pdu);
                    }

                    //ROS  m_pdu end
                }
            }
            catch (Exception exc)
            {
                TWS_Logger.CLogger.Error(exc, true);
            }
        }

        /// <summary>
        /// Reads the voice-order command as an int from the operation type of m_voiceOrders on
        /// every access; nothing is cached.
        /// </summary>
        public int m_voCommand
        {
            get
            {
                OperationType optype = m_voiceOrders.operationType();

                int value = optype.vOCommand().IntValue;

                return value;
            }
        }

        /// <summary>
        /// Returns the digits to play as a string, or an empty string when the operation type has
        /// no VODTMFtoPlay field.
        /// </summary>
        public string m_voDTMFToPlay
        {
            get
            {
                string value = string.Empty;
                OperationType optype = m_voiceOrders.operationType();

                if (optype.IsVODTMFtoPlay())
                {
                    byte[] dtmfs = optype.VODTMFtoPlay;

                    // Digits are appended in byte order, so the string keeps the order of the
                    // received sequence.
                    for (int cpt = 0; cpt < dtmfs.Length; cpt++)
                    {
                        // Each byte from 0 to 15 maps to one character, 0 to 9 and then A to F.
                        // For example, the bytes {1, 10, 15} give "1AF". A byte above 15 matches
                        // no case and adds nothing.
                        switch (dtmfs[cpt])
                        {
                            case 0:
                                value += "0";
                                break;
                            case 1:
                                value += "1";
                                break;
                            case 2:
                                value += "2";
                                break;
                            case 3:
                                value += "3";
                                break;
                            case 4:
                                value += "4";
                                break;
                            case 5:
                                value += "5";
                                break;
                            case 6:
                                value += "6";
                                break;
                            case 7:
                                value += "7";
                                break;
                            case 8:
                                value += "8";
                                break;
                            case 9:
                                value += "9";
                                break;
                            case 10:
                                value += "A";
                                break;
                            case 11:
                                value += "B";
                                break;
                            case 12:
                                value += "C";
                                break;
                            case 13:
                                value += "D";
                                break;
                            case 14:
                                value += "E";
                                break;
                            case 15:
                                value += "F";
                                break;

                        }
                    }
                }

                return value;
            }
        }

        /// <summary>
        /// Same decoding as m_voDTMFToPlay, applied to the digits of a VOEventDTMF operation. The
        /// result is empty when that field is absent.
        /// </summary>
        public string m_voDTMFEvent
        {
            get
            {
                string value = string.Empty;
                OperationType optype = m_voiceOrders.operationType();

                if (optype.IsVOEventDTMF())
                {
                    byte[] dtmfs = optype.VOEventDTMF;

                    for (int cpt = 0; cpt < dtmfs.Length; cpt++)
                    {
                        // Same 0 to 15 mapping. For example, the bytes {9, 11} give "9B", and any
                        // byte above 15 is skipped.
                        switch (dtmfs[cpt])
                        {
                            case 0:
                                value += "0";
                                break;
                            case 1:
                                value += "1";
                                break;
                            case 2:
                                value += "2";
                                break;
                            case 3:
                                value += "3";
                                break;
                            case 4:
                                value += "4";
                                break;
                            case 5:
                                value += "5";
                                break;
                            case 6:
                                value += "6";
                                break;
                            case 7:
                                value += "7";
                                break;
                            case 8:
                                value += "8";
                                break;
                            case 9:
                                value += "9";
                                break;
                            case 10:
                                value += "A";
                                break;
                            case 11:
                                value += "B";
                                break;
                            case 12:
                                value += "C";
                                break;
                            case 13:
                                value += "D";
                                break;
                            case 14:
                                value += "E";
                                break;
                            case 15:
                                value += "F";
                                break;

                        }
                    }
                }

                return value;
            }
        }

    }
    #endregion

}
