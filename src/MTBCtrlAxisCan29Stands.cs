using System;
using System.Reflection;

using log4net;
using CZCANSRVLib;
using MTBKernelCan29;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// CAN part of the axes of a CAN29 stand (focus, stage axes). The axis channel is
	/// MSG_ID_TRAXX_1: monitoring messages class 7 sub 1..4 (busy, position, settled, status),
	/// acknowledgements class 8 with the sub of the write; positions, speeds and acceleration are
	/// Int32. Lock renew requests come on MSG_ID_TRAXX_0.
	/// </summary>
	public class MTBCtrlAxisCan29Stands : MTBCtrlAxis
	{
		#region members
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		// sub-commands of the axis channel; the locked form is the unlocked one | 0x10
		private const short SUB_POSITION = 1;
		private const short SUB_POSITION_LOCKED = 0x11;
		private const short SUB_MAX_POSITION = 11;
		private const short SUB_MOVE = (short)CommandSubNr_Traxx.MotorSetParam;
		private const short SUB_MOVE_LOCKED = (short)CommandSubNr_Traxx.MotorSetParamLocked;
		private const short SUB_SPEED = 0x21;
		private const short SUB_SPEED_LOCKED = 0x31;
		private const short SUB_ACCELERATION = 0x22;
		private const short SUB_ACCELERATION_LOCKED = 0x32;
		// write without acknowledgement
		private const short CLASS_WRITE_NC = 27;

		private MTBCtrlComponentCan29Stands m_BaseCan29StandsComponent;
		private int m_CorrectionOffset = 0;

		/// <summary>
		/// Receives the oil stop bit of the status; set by the focus in Init.
		/// </summary>
		protected MTBCtrlObjectiveChangerCan29Stands m_ObjectiveChanger = null;
		#endregion

		#region constructor
		public MTBCtrlAxisCan29Stands(MTBCtrlDevice device)
			: base(device)
		{
			m_BaseCan29StandsComponent = new MTBCtrlComponentCan29Stands(this, (short)MasterAddressEnum.MSG_ID_TRAXX_1);
		}
		#endregion

		#region properties
		protected MTBCtrlComponentCan29Stands BaseCan29StandsComponent
		{
			get { return m_BaseCan29StandsComponent; }
		}

		private MTBCtrlCanPortDevice Port
		{
			get { return (MTBCtrlCanPortDevice)m_Device; }
		}

		/// <summary>
		/// Parcentral correction offset last taken from the microscope manager.
		/// </summary>
		public int CorrectionOffset
		{
			get { return m_CorrectionOffset; }
		}
		#endregion

		#region messages
		private void OnCompleted()
		{
			// another command of this axis still waits for its acknowledgement
			if (Port.CanProcIDs.RequestedForClient(m_ID))
				return;
			m_Device.UpdateComponentIsBusy(m_ID, BusyState.Idle);
			m_SettledEvent.Set();
		}

		protected override void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr,
			short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
		{
			byte[] data = null;
			if (message != DBNull.Value)
				data = (byte[])message;
			if (data == null || data.Length == 0) return;

			if (data[0] != m_CanID && data[0] != 0 && data[0] != 1) return;
			if (msgType != CZCom_MessageType.CZCOM_NrMsg) return;
			if (sourceAddr != (short)Port.CanNodeAddress) return;
			if (cmdNr != (short)MasterAddressEnum.MSG_ID_TRAXX_1 && cmdNr != (short)MasterAddressEnum.MSG_ID_TRAXX_0) return;

			switch (cmdClass)
			{
				case (short)CommandClass.cmdClassCan29Monitoring:
					switch (cmdSubNr)
					{
						case (short)CommandSubNr_Can29Monitoring.LockMonAck:
							// TRAXX_0: lock renew request [shifter, Int32 high mask, Int32 low mask];
							// the axis channel: the axis started moving
							if (cmdNr == (short)MasterAddressEnum.MSG_ID_TRAXX_0)
								m_BaseCan29StandsComponent.RenewLock(data[0], MTBTool.ConvertCan29Long(data, 1), MTBTool.ConvertCan29Long(data, 5));
							else
								m_Device.UpdateComponentIsBusy(m_ID, m_IsBusy | BusyState.Moving);
							break;
						case (short)CommandSubNr_Can29Monitoring.MotorPosMonAck:
							UpdatePosition(MTBTool.ConvertCan29Long(data, 1));
							break;
						case (short)CommandSubNr_Can29Monitoring.MotorSetMonAck:
							UpdateSettled(MTBTool.ConvertCan29Long(data, 1));
							// a pending position command ends with its acknowledgement
							if (!Port.CanProcIDs.RequestedForClient(m_ID))
								m_Device.UpdateComponentIsBusy(m_ID, BusyState.Idle);
							break;
						case (short)CommandSubNr_Can29Monitoring.MotorStatusMonAck:
							m_BaseCan29StandsComponent.ProcessStatus(MTBTool.ConvertCan29Long(data, 1), false);
							break;
					}
					break;
				case (short)CommandClass.cmdClassSys:
					switch (cmdSubNr)
					{
						case SUB_POSITION:
						case SUB_POSITION_LOCKED:
							if (data.Length >= 5 && data[4] != 0)
								m_BaseCan29StandsComponent.OnCan29Error(data[4], Port.CanProcIDs.GetTag(PID));
							Port.CanProcIDs.ReleaseID(PID);
							OnCompleted();
							break;
						case SUB_MOVE:
						case SUB_MOVE_LOCKED:
						case SUB_SPEED:
						case SUB_SPEED_LOCKED:
						case SUB_ACCELERATION:
						case SUB_ACCELERATION_LOCKED:
							// sent with the port's process ID: only the error code counts
							if (data.Length >= 5 && data[4] != 0)
								m_BaseCan29StandsComponent.OnCan29Error(data[4], null);
							break;
					}
					break;
			}
		}

		/// <summary>
		/// Sends to the stand node for this axis with the port's process ID.
		/// </summary>
		protected bool SendMessage(short cmdClass, short cmdNr, short cmdSubNr, object data)
		{
			return SendMessage(cmdClass, cmdNr, cmdSubNr, Port.CanProcID, data);
		}

		protected bool SendMessage(short cmdClass, short cmdNr, short cmdSubNr, short PID, object data)
		{
			return Port.CanPort.SendMessage(CZCom_MessageType.CZCOM_NrMsg, (short)Port.CanNodeAddress,
				(short)NodeAddressEnum.Master, cmdClass, cmdNr, cmdSubNr, PID, data);
		}

		private bool ReadValue(short cmdSubNr, out int value)
		{
			value = 0;
			object message;
			if (!Port.CanPort.SendReadCan29Msg((short)Port.CanNodeAddress, (short)NodeAddressEnum.Master, (short)DLC29Enum.Can29Readback,
					(short)MasterAddressEnum.MSG_ID_TRAXX_1, cmdSubNr, new byte[] { (byte)m_CanID }, out message, Port.CanProcID))
				return false;
			value = MTBTool.ConvertCan29Long((byte[])message, 1);
			return true;
		}
		#endregion

		#region initialization
		/// <summary>
		/// Checks the configuration against the stand: maximum position, monitoring state, status
		/// with the motorization, then AD deviations and unit scales.
		/// </summary>
		public override bool InitFromHardware()
		{
			if (!base.InitFromHardware()) return false;

			try
			{
				int value;
				bool ok = ReadValue(SUB_MAX_POSITION, out value);
				if (ok)
				{
					if (value != m_MaxPositionADValue)
					{
						ConfigurationHasChanged = true;
						TraceConfigChanged("MaxPosition", value.ToString(), m_MaxPositionADValue.ToString());
						return false;
					}
					ok = m_BaseCan29StandsComponent.ReadMonitoringStatus(out value);
				}
				if (ok)
				{
					// the stand monitors already: monitoring starts here and reads the status
					if (value == 1)
					{
						StartMonitoring("MainCtrl");
						value = m_BaseCan29StandsComponent.Status;
					}
					else
						ok = m_BaseCan29StandsComponent.ReadStatus(out value);
				}
				if (ok)
				{
					int motorization = (value >> 2) & 3;
					if (motorization != (int)m_Motorization)
					{
						ConfigurationHasChanged = true;
						TraceConfigChanged("Motorization", motorization.ToString(), m_Motorization.ToString());
						return false;
					}
					m_BaseCan29StandsComponent.ProcessStatus(value, false);
					ok = m_BaseCan29StandsComponent.InitUnits();
				}
				if (!ok)
				{
					ConfigurationHasChanged = true;
					TraceConfigChanged("Communication error", "", "");
					return false;
				}
			}
			catch (Exception e)
			{
				ConfigurationHasChanged = true;
				throw new MTBException(MTBResource.Instance.GetResString("errInitFromHW"), MTBExceptionCode.HardwareFailure, e);
			}
			return true;
		}

		/// <summary>
		/// Switches monitoring on at the stand, then reads position and status.
		/// </summary>
		public override bool StartMonitoring(string clientID)
		{
			if (!base.StartMonitoring(clientID))
				return false;
			if (!m_BaseCan29StandsComponent.StartMonitoring(clientID))
				return false;

			UpdatePosition(ReadPosition());

			int status;
			if (!m_BaseCan29StandsComponent.ReadStatus(out status))
				return false;
			m_BaseCan29StandsComponent.ProcessStatus(status, true);
			return true;
		}
		#endregion

		#region positioning
		public override int ReadPosition()
		{
			if (m_Motorization == MTBMotorization.None) return m_Position;

			int position;
			if (!ReadValue(SUB_POSITION, out position))
				return -1;
			return position;
		}

		/// <summary>
		/// Sends [CanID, Int32 position, move-mode byte] and waits with MTBCmdSetModes.Sync until
		/// the acknowledgement came.
		/// </summary>
		public override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
		{
			if (!base.SetPositionCmd(position, mode, timeout)) return false;

			m_TargetPosition = position;
			OnTargetPositionChanged(position);
			short PID = Port.CanProcIDs.RequestID(((timeout > 0) ? timeout : m_SyncTimeout) + 100, new ProcessIDTimeoutFunc(OnCompleted), m_ID, position);
			byte[] data = MTBTool.ConvertCan29Data((byte)m_CanID, position, GetPositionMoveMode(mode));
			if (!SendMessage((short)DLC29Enum.Can29, (short)MasterAddressEnum.MSG_ID_TRAXX_1, m_IsLocked ? SUB_POSITION_LOCKED : SUB_POSITION, PID, data))
			{
				Port.CanProcIDs.ReleaseID(PID);
				OnCompleted();
				return false;
			}
			return DoSynchronous(mode, timeout);
		}

		/// <summary>
		/// The CAN move-mode byte of a set mode; 0 is the stand's default move.
		/// </summary>
		protected virtual byte GetPositionMoveMode(MTBCmdSetModes mode)
		{
			return 0;
		}

		public override bool MoveCmd(int speed)
		{
			return MoveCmd(speed, true);
		}

		/// <summary>
		/// Moves towards the maximum (speed &gt;= 0) or minimum AD value; speed 0 stops and leaves
		/// the busy state to the stand's settled message.
		/// </summary>
		protected bool MoveCmd(int speed, bool withCompletion)
		{
			if (!base.MoveCmd(speed)) return false;

			m_TargetPosition = (speed >= 0) ? m_MaxPositionADValue : m_MinPositionADValue;
			if (speed != 0)
				m_Device.UpdateComponentIsBusy(m_ID, m_IsBusy | BusyState.Moving);

			byte[] data = MTBTool.ConvertCan29Data((byte)m_CanID, speed);
			return SendMessage(withCompletion ? (short)DLC29Enum.Can29 : CLASS_WRITE_NC, (short)MasterAddressEnum.MSG_ID_TRAXX_1,
				m_IsLocked ? SUB_MOVE_LOCKED : SUB_MOVE, data);
		}

		public override bool StopCmd()
		{
			return MoveCmd(0, false);
		}
		#endregion

		#region speed and acceleration
		public override int ReadContinualSpeed()
		{
			int speed;
			if (ReadValue(SUB_SPEED, out speed))
				m_ContinualSpeed = speed;
			return m_ContinualSpeed;
		}

		public override bool SetContinualSpeedCmd(int speed)
		{
			if (!SendMessage((short)DLC29Enum.Can29, (short)MasterAddressEnum.MSG_ID_TRAXX_1, m_IsLocked ? SUB_SPEED_LOCKED : SUB_SPEED,
					MTBTool.ConvertCan29Data((byte)m_CanID, speed)))
				return false;
			return base.SetContinualSpeedCmd(speed);
		}

		public override int ReadContinualAcceleration()
		{
			int accel;
			if (ReadValue(SUB_ACCELERATION, out accel))
				m_ContinualAcceleration = accel;
			return m_ContinualAcceleration;
		}

		public override bool SetContinualAccelerationCmd(int accel)
		{
			if (!SendMessage((short)DLC29Enum.Can29, (short)MasterAddressEnum.MSG_ID_TRAXX_1, m_IsLocked ? SUB_ACCELERATION_LOCKED : SUB_ACCELERATION,
					MTBTool.ConvertCan29Data((byte)m_CanID, accel)))
				return false;
			return base.SetContinualAccelerationCmd(accel);
		}
		#endregion

		#region oil stop, correction offset
		/// <summary>
		/// Status bit 16: hands the oil stop state to the objective changer, whose event is raised
		/// on a change only.
		/// </summary>
		public void SetOilStopActive(bool active)
		{
			if (m_ObjectiveChanger == null)
				return;
			m_ObjectiveChanger.OnOilStopChanged(active);
			m_ObjectiveChanger.OilStopActive = active;
		}

		/// <summary>
		/// Parcentral correction offset of this axis from the microscope manager; an offset larger
		/// than the axis' AD range is not plausible and is dropped.
		/// </summary>
		public void SetNewCorrectionOffset(int offset)
		{
			if (Math.Abs((long)offset) > (long)m_MaxPositionADValue - m_MinPositionADValue)
			{
				log.WarnFormat("Correction offset {0} of {1} is out of range, ignored", offset, Name);
				return;
			}
			m_CorrectionOffset = offset;
		}
		#endregion

		#region locking
		public override bool Lock(string clientID)
		{
			return m_BaseCan29StandsComponent.Lock(clientID);
		}

		public override bool Unlock(string clientID)
		{
			return m_BaseCan29StandsComponent.Unlock(clientID);
		}
		#endregion
	}
}
