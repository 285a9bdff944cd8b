/*
 * Tracks the objective protection lock of a CAN29 stand, both by polling it and by reacting to
 * events it pushes. ReadProtectionIsActive asks the stand for control-class descriptor sub-number
 * 116. AnalyseMessage picks up events with that same sub-number coming from the stand's own node
 * address. Both read byte 1 of the payload, and a nonzero value means locked.
 */
using System;
using MTBKernel;
using CZCANSRVLib;
using MTBTool;
using MTBKernelCan29;
using log4net;
using MTBApi;

namespace ZENLELIO.MTB.MicControl
{
	public class MTBObjectiveProtectionCan29Stands : MTBObjectiveProtection
	{
		#region Constructors

		public MTBObjectiveProtectionCan29Stands(MTBCtrlMicroscopeManager microscopeManager)
			: base(microscopeManager)
		{
		}

		#endregion

		#region Events

		public void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
		{
			byte[] data = null;
			// A DBNull payload is treated like an empty one, so the method returns without acting.
			if (message != System.DBNull.Value)
				data = (byte[])message;

			if (data == null || data.Length == 0)
				return;

			if (msgType == CZCom_MessageType.CZCom_MsgType_Event
			 && sourceAddr == ((MTBCtrlCanPortDevice)m_OwnerMicroscopeManager.Device).CanNodeAddress)
			{
				if (
						(cmdNr == (short)MTBMessageCanCommands.ControlDescriptor
						&& cmdClass == 7 && cmdSubNr == 116))
				{
					// Byte 0 is not examined, and any nonzero value in byte 1, such as 1 or 255,
					// counts as locked.
					bool locked = data[1] != 0;
					OnObjectiveProtectionChanged(locked);
				}
			}
		}

		#endregion

		#region methods

		protected override bool ReadProtectionIsActive()
		{
			object recvData;
			//send
			byte[] send = new byte[1]; // dummy data

			// The reply arrives in recvData and is read as a byte array, using the same byte 1
			// that the event path uses.
			if (!m_OwnerMicroscopeManager.SendReadMessage((short)MTBMessageCommandClass.ControlClass,
															(short)MTBMessageCanCommands.ControlDescriptor,
															116,
															send,
															out recvData,
															0))
				return false;

			//extract output
			// A failed send reports the lock as off rather than raising an error.
			return ((byte[])recvData)[1] != 0;
		}

		#endregion

	}
}
