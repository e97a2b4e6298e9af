/*
 * Lets a VTI device accept an offering call, optionally with forward information, and supplies the
 * device-set and device-list members its generic interfaces require. The string-id overloads look
 * up a TelComArgument through getTelcomByCCoId and pass it on: plain accept goes to
 * AnswerOfferingCall, and accept-with-forward goes to the ref overload. The ref overloads check
 * that the accept action is allowed and that telCom carries a com2 comNum with a forward action.
 * They then write the forward number, mode and delay onto that action and send a one-element
 * FacTel ActionCallList through SendAction_CallList. CDeviceList builds Device instances and
 * registers each in its base list.
 */
using System.Collections.Generic;
using TWS_Constants;
using TWS_Logger;
using TWS_Database;
using TWS_Context;
using TWS_Interfaces;
using PopcV3.MODULEPOPC;
using Unigone.Asn1RT.Type;
using Telvirex.TWS.GenericClass;

namespace Telvirex.TWS.Server.VTI
{
	public partial class Device : CGenericDevice, IDevice
	{
		/// <summary>
		/// Static, so one value is shared by every Device instance; it starts as null, a third
		/// state besides true and false.
		/// </summary>
		public static bool?	m_VTIXMLCallSupervisionOfIntercomOnly	= null;	

		/// <summary>
		/// Fixed-mode variant: the forward mode is always 9. A null telCom returns
		/// eErrorInvalidInstance, and any failed check returns eErrorWrongParameters before
		/// anything is written.
		/// </summary>
		public TWS_Constants.EError AcceptOfferingCallWithForwardInfo(ref TelComArgument telCom, string szForwardNumber, int delay) 
		{
			ClTrace.WriteLine("CDevice({0})->AcceptOfferingCallWithForwardInfo", this.m_Device);
		
			if(telCom != null)
			{
				// The checks run in this order because each later one dereferences what the
				// earlier one confirmed: com2() is read only after HasCom2, and comNum() only
				// after IsComNum.
				if (!isFactelActionOk(ref telCom, (int)VTIConst.ActionFacTel.c39_Accept))
				{
					ClTrace.WriteLine("CDevice->AcceptOfferingCallWithForwardInfo->c9_Accept({0}) - failed", this.m_Device);
					return EError.eErrorWrongParameters;
				}
				if (!telCom.HasCom2())
				{
					ClTrace.WriteLine("CDevice->AcceptOfferingCallWithForwardInfo->Com2({0}) - failed", this.m_Device);
					return EError.eErrorWrongParameters;
				}
				if (!telCom.com2().IsComNum())
				{
					ClTrace.WriteLine("CDevice->AcceptOfferingCallWithForwardInfo->ComNum({0}) - failed", this.m_Device);
					return EError.eErrorWrongParameters;
				}
				if (!telCom.com2().comNum().actionNumList().HasAction_Forward())
				{
					ClTrace.WriteLine("CDevice->AcceptOfferingCallWithForwardInfo->Forward({0}) - failed", this.m_Device);
					return EError.eErrorWrongParameters;
				}

				// The buffer length equals the string length, so "1234" gives a 4-byte array for
				// StringToByte to fill. szForwardNumber must not be null, because its Length is
				// read here.
				byte[]	szForward = new byte[szForwardNumber.Length];
				ToolsBox.StringToByte(szForwardNumber, ref szForward);

				ForwardInfo._forwardParams	forwardParams = new ForwardInfo._forwardParams();
				ForwardParams._delayedForward	delayedForward = new ForwardParams._delayedForward();
				// The number, mode and parameters are written onto the forward action reached
				// through telCom, so that data is in place when telCom is passed to
				// SendAction_CallList.
				ActionNumList._action_Forward	forwardInfo = telCom.com2().comNum().actionNumList().action_Forward();
				forwardInfo.forwardNumber().internalNumber().SetValue(szForward);
				forwardInfo.forwardMode().SetValue(9);
				// The delay is nested from the inside out: first into delayedForward, then into
				// forwardParams, and finally onto the forward action.
				delayedForward.SetValue(delay);
				forwardParams.delayedForward().SetValue(delayedForward);
				forwardInfo.forwardParams().SetValue(forwardParams);

				// The list carries a single FacTel element with value 27. It is sent with 0x02,
				// and the send result becomes this method's return value.
				ActionCallList							action = new ActionCallList();
				ActionChoiceSeqOf32._element_			actionChoice = action.action_FacTel().NewElement();
				actionChoice.SetValue(27);
				action.action_FacTel().Add(actionChoice);

				return this.SendAction_CallList(ref telCom, 0x02, action);
			}

			return EError.eErrorInvalidInstance;
		}

		/// <summary>
		/// Same steps as the fixed-mode overload, except that the caller supplies the forward mode
		/// instead of the constant 9.
		/// </summary>
		public TWS_Constants.EError AcceptOfferingCallWithForwardInfo(ref TelComArgument telCom, string szForwardNumber, int delay, int forwardMode) 
		{
			ClTrace.WriteLine("CDevice({0})->AcceptOfferingCallWithForwardInfo", this.m_Device);
		
			if(telCom != null)
			{
				if (!isFactelActionOk(ref telCom, (int)VTIConst.ActionFacTel.c39_Accept))
				{
					ClTrace.WriteLine("CDevice->AcceptOfferingCallWithForwardInfo->c9_Accept({0}) - failed", this.m_Device);
					return EError.eErrorWrongParameters;
				}
				if (!telCom.HasCom2())
				{
					ClTrace.WriteLine("CDevice->AcceptOfferingCallWithForwardInfo->Com2({0}) - failed", this.m_Device);
					return EError.eErrorWrongParameters;
				}
				if (!telCom.com2().IsComNum())
				{
					ClTrace.WriteLine("CDevice->AcceptOfferingCallWithForwardInfo->ComNum({0}) - failed", this.m_Device);
					return EError.eErrorWrongParameters;
				}
				if (!telCom.com2().comNum().actionNumList().HasAction_Forward())
				{
					ClTrace.WriteLine("CDevice->AcceptOfferingCallWithForwardInfo->Forward({0}) - failed", this.m_Device);
					return EError.eErrorWrongParameters;
				}

				byte[]							szForward = new byte[szForwardNumber.Length];
				ToolsBox.StringToByte(szForwardNumber, ref szForward);
				ForwardInfo._forwardParams		forwardParams = new ForwardInfo._forwardParams();
				ForwardParams._delayedForward	delayedForward = new ForwardParams._delayedForward();
				ActionNumList._action_Forward	forwardInfo = telCom.com2().comNum().actionNumList().action_Forward();
				forwardInfo.forwardNumber().internalNumber().SetValue(szForward);
				forwardInfo.forwardMode().SetValue(forwardMode);
				delayedForward.SetValue(delay);
				forwardParams.delayedForward().SetValue(delayedForward);
				forwardInfo.forwardParams().SetValue(forwardParams);

				ActionCallList							action = new ActionCallList();
				ActionChoiceSeqOf32._element_			actionChoice = action.action_FacTel().NewElement();
				actionChoice.SetValue(27);
				action.action_FacTel().Add(actionChoice);

				return this.SendAction_CallList(ref telCom, 0x02, action);
			}

			return EError.eErrorInvalidInstance;
		}

		public override TWS_Constants.EError AcceptOfferingCall(string telcomId)
		{
			ClTrace.WriteLine("CDevice()->AcceptOfferingCall({0}-{1})", telcomId, this.m_Device);
			// A null id is rejected before the lookup. The telcom that the lookup finds is passed
			// on without a null check here.
			if (telcomId == null) return EError.eErrorInvalidInstance;

			TelComArgument						telcom		= getTelcomByCCoId(telcomId);
			return AnswerOfferingCall(ref telcom);
		}

		public override TWS_Constants.EError AcceptOfferingCallWithForwardInfo(string telcomId, string szForwardNumber, int delay)
		{
			ClTrace.WriteLine("CDevice()->AcceptOfferingCallWithForwardInfo({0}-{1}-{2})", telcomId, this.m_Device, szForwardNumber);
			if (telcomId == null) return EError.eErrorInvalidInstance;

			// The looked-up telcom goes to the fixed-mode ref overload, which returns
			// eErrorInvalidInstance if the lookup gave null.
			TelComArgument						telcom		= getTelcomByCCoId(telcomId);
			
			return AcceptOfferingCallWithForwardInfo(ref telcom, szForwardNumber, delay);
		}

		// Interface IGenericDevice

		public override CGenericDeviceSet[] getMyDeviceSetList()
		{
			List<CGenericDeviceSet>	list = new List<CGenericDeviceSet>();

			// A one-number device gets two sets, CTI and Softphone, both with id "0"; any other
			// device gets only the CTI set.
			if(m_CDevice.IsOneNumber)
			{
                list.Add(new CGenericDeviceSet("0", "CTI", m_pbxType, m_ProtocolType, string.Empty, true, ""));
                list.Add(new CGenericDeviceSet("0", "Softphone", m_pbxType, m_ProtocolType, string.Empty, true, ""));
			}
			else
			{
                list.Add(new CGenericDeviceSet("0", "CTI", m_pbxType, m_ProtocolType, string.Empty, true, ""));
			}

			return list.ToArray();
		}

		/// <summary>
		/// Accepts any id and returns eOk without changing any state; the by-name variant below
		/// behaves the same way.
		/// </summary>
		public override EError setMyActiveDeviceSet(string szId)
		{
			return EError.eOk;
		}

		public override EError setMyActiveDeviceSetByName(string szName)
		{
			return EError.eOk;
		}

		private static	int	disabledDoubleClickTime = -1;
	}

	[System.Serializable]
	public class CDeviceList : CGenericDeviceList, IGenericDeviceList
	{
		#region IGenericDeviceList Members
		public void Add(Device newDev)
		{			
			base.Add(newDev);
		}

		/// <summary>
		/// methode creant une instance
		/// </summary>
		public IGenericDevice createDevice(string szDevice, CDomain domain, EServiceDeviceType deviceType, ref CGenericApplication genericApplication)
		{
			// The new Device is added to the base list before it is returned, so the caller
			// receives an instance that is already registered.
			IDevice newDevice = new Device(szDevice, domain, deviceType, ref genericApplication);
			
			base.Add(newDevice);

			return newDevice;
		}

		public IGenericDevice createDevice(CContact user, CDevice device, CDomain domain, ref CGenericApplication genericApplication)
		{
			// Same pattern for a device built from a contact and a CDevice: construct, register in
			// the base list, then return.
			IDevice newDevice = new Device(user, device, domain, ref genericApplication);
			
			base.Add(newDevice);

 			return newDevice;
		}

		#endregion

		#region IGenericDeviceList Members


		/// <summary>
		/// Explicit interface implementation that accepts any object. It is reachable only through
		/// an IGenericDeviceList reference and forwards straight to the base list.
		/// </summary>
		void IGenericDeviceList.Add(object device)
		{
			base.Add(device);
		}

		bool IGenericDeviceList.AddSupervisor(string szSupervisor, string szSupervised, string szLabel, int iType, int iOptions)
		{
			// Supervisor registration is left entirely to the base class, and its result is
			// returned unchanged.
			return base.AddSupervisor(szSupervisor, szSupervised, szLabel, iType, iOptions);
		}
		#endregion
	}

}
