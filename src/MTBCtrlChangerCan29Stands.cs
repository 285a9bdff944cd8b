/*
 * Drives a stand changer over a CAN bus and hands locking, status reads and error reporting to a
 * component object created in the constructor. Incoming bus messages reach AnalyseMessage, which
 * filters them and then updates position, settled state, busy flags or the lock. SetPositionCmd
 * works out an absolute target, reserves a process ID whose timeout callback is OnCompleted, and
 * sends a goto command. The command-response message releases that ID and calls OnCompleted.
 * InitFromHardware compares the max position and motorization with the stored configuration and
 * returns false on any mismatch or communication failure.
 */
using System;
using System.Threading;
using log4net;
using CZCANSRVLib;
using MTBKernelCan29;

using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl.Simulation;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Specialized changer class for stand internal changer
	/// for MTBCan29Stands specification.
	/// </summary>
	public class MTBCtrlChangerCan29Stands : MTBCtrlCan29Changer
	{
	#region Construction and Initializing

		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="device"> device pointer </param>
		public MTBCtrlChangerCan29Stands(MTBCtrlDevice device)
		: base(device)
		{
			// The component gets the read-position command number and serves as this changer's
			// lock, status and error handler.
			m_BaseCan29StandsComponent = new MTBCtrlComponentCan29Stands(
				this, (int)Command.Read.SelectedPosition_Can29Stands_Changer);
		}

	#endregion
	
		/// <summary>
		/// Runs both as the process-ID timeout callback and after a command response. If CanProcIDs
		/// still reports a request for this component, busy state is left alone; otherwise busy is
		/// cleared and m_SettledEvent is signalled.
		/// </summary>
		private void OnCompleted()
		{
			if(((MTBCtrlCanPortDevice)m_Device).CanProcIDs.RequestedForClient(m_ID))
				return;

			m_Device.UpdateComponentIsBusy(m_ID, BusyState.NotBusy);
			m_SettledEvent.Set();
		}

		protected override void AnalyseMessage(CZCom_MessageType msgType, Int16 destAddr, Int16 sourceAddr, 
			Int16 cmdClass, Int16 cmdNr, Int16 cmdSubNr, Int16 PID, object message)
		{
			byte[] msgBytes = null;

			// DBNull.Value means there is no payload, and it is dropped like an empty array.
			if (message != DBNull.Value)
				msgBytes = (byte[])message;

			if (msgBytes == null || msgBytes.Length == 0)
				return;

			// check message type and command 
			if ((msgBytes[0] != m_CanID && msgBytes[0] != (byte)CanDevices.SendToAll && msgBytes[0] != (byte)CanDevices.SendToCannonical)
				||  msgType != CZCom_MessageType.CZCOM_MSG_TYPE_DATA
				||  sourceAddr != ((MTBCtrlCanPortDevice)m_Device).CanNodeAddress
                || (cmdNr !=  (int)Command.Read.SelectedPosition_Can29Stands_Changer  &&  cmdNr !=  (int)Command.Write.GotoPosition_Can29Stands_Changer) )
                return;
            // Messages sent to the canonical address are accepted only for goto commands, unless
            // this changer's own CAN ID is the canonical one.
            if (msgBytes[0] == (byte)CanDevices.SendToCannonical  &&  m_CanID != (byte)CanDevices.SendToCannonical  &&  cmdNr != (int)Command.Write.GotoPosition_Can29Stands_Changer)
                return;

			switch (cmdClass)
			{
				case (short)CommandClass.ACCESS_REQ:
					switch(cmdSubNr)
					{
						// 7 / 1 : access request
						case (short)SubCommand.AccessRequest:
                            // For goto, an access request renews the lock with the client ID,
                            // access code and lock timeout taken from the payload. For read, it
                            // ORs the reading-busy bit into the current busy state.
                            if (cmdNr == (int)Command.Write.GotoPosition_Can29Stands_Changer)
                                m_BaseCan29StandsComponent.RenewLock(msgBytes[(int)AccReq.ClientID],
                                    MTBTool.ConvertCan29Long(msgBytes, (int)AccReq.AccessCode),
                                    MTBTool.ConvertCan29Long(msgBytes, (int)AccReq.LockTimeout));
                            else if (cmdNr == (int)Command.Read.SelectedPosition_Can29Stands_Changer)
							    m_Device.UpdateComponentIsBusy(m_ID, m_IsBusy | BusyState.ReadingIsBusy);
							break;

						// 7 / 2 : selected position
						case (short)SubCommand.SelectedPositionNr:
							UpdatePosition(MTBTool.ConvertCan29Short(msgBytes, (int)SelectedPositionNr.Status));
							break;

						// 7 / 3 : position reached
						case (short)SubCommand.PositionReached:
							// Busy is cleared here only if no write is pending; a pending write is
							// cleared later through OnCompleted when its response or timeout
							// arrives.
							UpdateSettled(MTBTool.ConvertCan29Short(msgBytes, (int)PostionReached.Status));
							if ((m_IsBusy & BusyState.WritingIsBusy) == 0)
								m_Device.UpdateComponentIsBusy(m_ID, BusyState.NotBusy);
							break;

                        // 7 / 4 : device state
                        case (short)SubCommand.Status:
                            // Passes false as the second argument, unlike StartMonitoring, which
                            // passes true.
                            m_BaseCan29StandsComponent.ProcessStatus(MTBTool.ConvertCan29Long(msgBytes, (int)StatusMsg.Status), false);
                            break;
					}
					break;

                case (short)CommandClass.SD_CMD_REQ:
					if (cmdSubNr == (short)SubCommand.CommandErrorCode || cmdSubNr == (short)SubCommand.SetDataPtRsp)
					{
                        // The error byte is read only when the payload reaches that index. A
                        // nonzero code is reported with the tag stored by RequestID, which
                        // SetPositionCmd sets to the target position.
                        if (msgBytes.Length >= ((int)SPNr.SdRspError+1) && msgBytes[(int)SPNr.SdRspError] != 0)
                            m_BaseCan29StandsComponent.OnCan29Error(msgBytes[(int)SPNr.SdRspError], ((MTBCtrlCanPortDevice)m_Device).CanProcIDs.GetTag(PID));
						((MTBCtrlCanPortDevice)m_Device).CanProcIDs.ReleaseID(PID);
						// The process ID is released first, so RequestedForClient sees the freed
						// state.
						OnCompleted();
					}
					break;
			}
		}

		/// <summary>
		/// Initialize changer properties from hardware. 
		/// If properties have changed the routine returns false and sets
		/// the protected variable <see cref="MTBCtrlBase.ConfigurationHasChanged"/>.
		/// </summary>
		public override bool InitFromHardware()
		{
			if (!base.InitFromHardware())
				return false;

			try
			{
				int iValue = 0;
				object outData;
				byte[] msgBytes = { (byte)m_CanID };
				// Same read command as ReadPosition, but with the max-position subcommand.
				bool ok = ((MTBCtrlCanPortDevice)m_Device).CanPort.SendReadCan29Msg((short)((MTBCtrlCanPortDevice)m_Device).CanNodeAddress,
					(int)NodeAddress.MainCtrl, (int)NodeAddress.Motorization, (int)Command.Read.SelectedPosition_Can29Stands_Changer, (int)Command.Read.MaxPositionValue_Can29Stands_Changer, msgBytes, out outData,
					((MTBCtrlCanPortDevice)m_Device).CanProcID, 0);

				if (ok)
				{
					byte[] dataBytes = (byte[])outData;
					iValue = MTBTool.ConvertCan29Short(dataBytes, (int)DevProp.Value);

					// A changed max position ends initialization here, before any status is read.
					if (iValue != m_MaxPosition)
					{
						ConfigurationHasChanged = true;
						TraceConfigChanged("MaxPosition", iValue.ToString(), m_MaxPosition.ToString());
						return false;
					}

					// get the can device status
					ok = m_BaseCan29StandsComponent.ReadMonitoringStatus(out iValue);
				}

				if (ok)
				{
					// if monitoring is on this client is the one which gets all messages
					if (iValue == 1)
					{
						// StartMonitoring reads and processes the status itself, so Status is
						// already current afterwards.
						StartMonitoring("MainCtrl");

						iValue = m_BaseCan29StandsComponent.Status;
					}
					else
					{
						// otherwise we have to request the status on our own
						ok = m_BaseCan29StandsComponent.ReadStatus(out iValue);
					}
				}

				if (ok)
				{
					// Motorization sits in bits 2–3 of the status word; for example, status 0x0C
					// gives (0x0C >> 2) & 3 = 3.
					MTBMotorization motorization = (MTBMotorization)((iValue >> 2) & 3);
					if (motorization != m_Motorization)
					{
						// Switching between Motorized and CanOpenMotorized is accepted and stored;
						// any other difference counts as a configuration change.
						if ((motorization == MTBMotorization.Motorized && m_Motorization == MTBMotorization.CanOpenMotorized) ||
							(motorization == MTBMotorization.CanOpenMotorized && m_Motorization == MTBMotorization.Motorized))
						{
							m_Motorization = motorization;
						}
						else
						{
							ConfigurationHasChanged = true;
							TraceConfigChanged("Motorization", motorization.ToString(), m_Motorization.ToString());
							return false;
						}
					}

					m_BaseCan29StandsComponent.ProcessStatus(iValue, false);
				}
				
				// ok is false if any read above failed, because each later step runs only while ok
				// is true.
				if (!ok) // if there was a communication error
				{
					ConfigurationHasChanged = true;
					TraceConfigChanged("Communication error", "", "");
					return false;
				}
			}
			catch (Exception e)
			{
				// The flag is set before the low-level exception is wrapped and rethrown.
				ConfigurationHasChanged = true;
				// convert the low level exception:
				throw new MTBException(MTBResource.Instance.GetResString("errInitFromHW"),
					MTBExceptionCode.HardwareFailure, e);
			}

			return true;
		}

		protected override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
		{
			if (!base.SetPositionCmd(position, mode, timeout))
				return false;
			
			int pos;
			// When monitoring, the cached position is used; otherwise ReadPosition may return -1
			// on a failed read.
			if (IsMonitoring)
				pos = m_Position;
			else
				pos = ReadPosition();

			int newPos = position;

            // if the mode is relative calculate new target position
			if ((mode & MTBCmdSetModes.Relative) > 0)
			{
				 // Relative moves build on a pending target, so several quick steps add up. With
				 // max 6 and position 5, +3 gives 8 % 6 = 2; position 2 with -2 gives 0, which
				 // wraps to 6; position 1 with -8 gives -7 % 6 = -1, which becomes 5.
				 if (m_TargetPosition != Int32.MinValue)
					newPos = m_TargetPosition + position;
				 else
					 newPos = pos + position;

				newPos %= m_MaxPosition;

				if (newPos <= 0)
					newPos += m_MaxPosition;
			}

			// check the target position
			if ((newPos <= 0) || (newPos > MaxPosition))
				return false;

			// don't send anything if position unchanged
			if (m_TargetPosition == Int32.MinValue && newPos == pos)
				return false;

			// The target is stored before sending, so a following relative command chains from it.
			m_TargetPosition = newPos;

			OnTargetPositionChanged(newPos);

			// 100 is added to the timeout (or to m_SyncTimeout when timeout is not positive) to
			// give the ID's lifetime. newPos becomes the tag reported with any error response.
			Int16 pid = ((MTBCtrlCanPortDevice)m_Device).CanProcIDs.RequestID(((timeout>0) ? timeout : m_SyncTimeout)+100, 
				new ProcessIDTimeoutFunc(OnCompleted), m_ID, newPos);

            byte[] msgBytes = MTBTool.ConvertCan29Data((byte)m_CanID, (Int16)newPos);

			// Subcommand 17 is used while locked, the access-request subcommand otherwise. If the
			// send fails, the reserved ID is released at once.
			if (!((MTBCtrlCanPortDevice)m_Device).CanPort.SendMessage(CZCom_MessageType.CZCOM_MSG_TYPE_DATA,
				(short)((MTBCtrlCanPortDevice)m_Device).CanNodeAddress, (int)NodeAddress.MainCtrl, (short)DLC29Enum.Can29,
                (int)Command.Write.GotoPosition_Can29Stands_Changer, (short)(m_IsLocked ? 17 : (int)SubCommand.AccessRequest), pid, msgBytes))
			{
				((MTBCtrlCanPortDevice)m_Device).CanProcIDs.ReleaseID(pid);
				return false;
			}

			if (!DoSynchronous(mode, timeout))
				return false;
			
			return true;
		}

		/// <summary>
		/// Reads the position from hardware
		/// </summary>
		public override int ReadPosition()
		{
			// A manually operated changer can't be queried, so the cached position is returned.
			if (m_Motorization == MTBMotorization.ManuallyOperated)
				return m_Position;

			object outData;
			byte[] msgBytes = { (byte)m_CanID };
			
			bool ok = ((MTBCtrlCanPortDevice)m_Device).CanPort.SendReadCan29Msg((short)((MTBCtrlCanPortDevice)m_Device).CanNodeAddress,
                (int)NodeAddress.MainCtrl, (int)NodeAddress.Motorization, (int)Command.Read.SelectedPosition_Can29Stands_Changer, 1, msgBytes, out outData,
				((MTBCtrlCanPortDevice)m_Device).CanProcID, 0);
			
			// Returns -1 when the bus read fails.
			if (ok)
				return MTBTool.ConvertCan29Short((byte[])outData, (int)DevProp.Value);
			else
				return -1;
		}

        public override bool StartMonitoring(String clientID)
		{
			// Once the base has started monitoring, position and status are read fresh, and the
			// status is processed with true.
			if (!base.StartMonitoring(clientID))
				return false;

			// if the monitoring started,
			// we have to read the actual values
			UpdatePosition(ReadPosition());

			int iStatus;

			// read status
			if (!m_BaseCan29StandsComponent.ReadStatus(out iStatus))
				return false;

			// and process it
			m_BaseCan29StandsComponent.ProcessStatus(iStatus, true);

			return true;
		}

		public override bool Lock(String clientID)
		{
			// Locking is handled entirely by the component, which also renews the lock from
			// incoming access requests.
			return m_BaseCan29StandsComponent.Lock(clientID);
		}

		public override bool Unlock(String clientID)
		{
			return m_BaseCan29StandsComponent.Unlock(clientID);
		}

		private MTBCtrlComponentCan29Stands m_BaseCan29StandsComponent;
	}
}
