using System;
using CZCANSRVLib;
using System.Xml;
using ZENLELIO.MTB.Api;
using System.Threading;
using MTBKernelCan29;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Control class for lamp component connected to CAN Stands.
    /// </summary>
    /// <remarks>
    /// XML-Configuration
    /// <code>
    ///	&lt;!-- Lamp CAN29 --&gt;
    ///	&lt;component name="MTBLamp"&gt;
    ///	</code>
    //	Following definition is mandatory!
    ///	<code>
    ///		&lt;class refid="Lamp3200K" /&gt;
    ///	</code>
    /// Mandatory definitions depending on hardware configuration (CanAdress, Motorization):
    /// <code>
    ///		&lt;CanAdress refid="3" /&gt;
    ///		&lt;Motorization refid="2" /&gt;
    ///	</code>
    /// Optional definitions for initialization from configuration file only (uses "Motorization", MinPositionADValue, MaxPositionADValue, TypADDeviation, MaxADDeviation). 
    /// Those are also used for simulation (plus any value for HasRemote):
    /// <code>
    ///		&lt;MinPositionADValue refid="+00000" /&gt;
    ///		&lt;MaxPositionADValue refid="+32767" /&gt;
    ///		&lt;TypADDeviation refid="+00600" /&gt;
    ///		&lt;MaxADDeviation refid="0" /&gt;
    ///		&lt;HasRemote refid="0 to 1" /&gt;
    ///	</code>
    /// <code>
    ///	&lt;/component&gt;
    ///	</code>
    /// </remarks>
    public class MTBCtrlLampCan29Stands : MTBCtrlCan29Lamp
	{
		/// <summary>
		/// Logger named after the declaring type.
		/// </summary>
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        #region members

        /// <summary>
        /// Shared CAN29 stand helper for this lamp. It owns locking, status decoding, unit setup
        /// and error reporting.
        /// </summary>
        private MTBCtrlComponentCan29Stands m_BaseCan29StandsComponent;
        #endregion

        #region constructor
        /// <summary>
        /// Public constructor.
        /// </summary>
        /// <param name="device"><see cref="MTBCtrlDevice"/> the device this object belongs to.</param>
        public MTBCtrlLampCan29Stands(MTBCtrlDevice device) : base(device)
        {
            // The helper is bound to the lamp message ID, the same ID that AnalyseMessage accepts
            // for lamp traffic.
            m_BaseCan29StandsComponent = new MTBCtrlComponentCan29Stands(this, (short)MasterAddressEnum.MSG_ID_CTXX_LAMP_0);
            // default values, will be overwritten by reading from hardware or configuration file!
            m_HasRemote = false;
            m_Has3200K = true;
            m_HasOnOff = true;
        }
        #endregion

        private void OnCompleted()
        {
            // If this component still holds another requested process ID, it stays busy. Only the
            // last completion sets it to idle and releases waiters.
            if (((MTBCtrlCanPortDevice)m_Device).CanProcIDs.RequestedForClient(m_ID))
                return;
            m_Device.UpdateComponentIsBusy(m_ID, BusyState.Idle);
            m_SettledEvent.Set();
        }

        /// <summary>
        /// Delegates the messages from can to the various interested classes.
        /// </summary>
        /// <param name="msgType"><see cref="CZCom_MessageType"/> message type.</param>
        /// <param name="destAddr">Destination address.</param>
        /// <param name="sourceAddr">Source address.</param>
        /// <param name="cmdClass">Command class.</param>
        /// <param name="cmdNr">Command number.</param>
        /// <param name="cmdSubNr">Command subnumber.</param>
        /// <param name="PID">CAN-Layer 2 process ID.</param>
        /// <param name="message">Message array.</param>
        protected override void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr,
						     short cmdClass, short cmdNr, short cmdSubNr, short PID, Object message)
        {
            byte[] data = null;

			// A DBNull payload is treated like an empty message and ignored.
			if (message != DBNull.Value)
			{
                data = (byte[])message;
            }

            if (data == null || data.Length == 0) return;

			// The first byte must be this lamp's CAN ID or one of the values 0 and 1; anything
			// else is meant for another node.
			if (data[0] != m_CanID && data[0] != 0 && data[0] != 1) return;
			if (msgType != CZCom_MessageType.CZCOM_NrMsg) return;
			if (sourceAddr != (short)((MTBCtrlCanPortDevice)m_Device).CanNodeAddress) return;
            // The lamp ID carries intensity traffic, and TRAXX_0 carries locking and the on/off
            // and 3200K parameters.
            if (cmdNr != (short)MasterAddressEnum.MSG_ID_CTXX_LAMP_0 && cmdNr != (short)MasterAddressEnum.MSG_ID_TRAXX_0) return;
			switch (cmdClass)
			{
				case (short)CommandClass.cmdClassCan29Monitoring:
					{
						switch(cmdSubNr)
						{
							case (short)CommandSubNr_Can29Monitoring.LockMonAck:
							{
							    // The same lock acknowledgement means different things by ID. On
							    // TRAXX_0 it renews the lock from two 32-bit values at offsets 1
							    // and 5, so the payload must be at least 9 bytes. On the lamp ID
							    // it only adds the Busy flag.
							    if (cmdNr == (short)MasterAddressEnum.MSG_ID_TRAXX_0)
							    {
							        m_BaseCan29StandsComponent.RenewLock(data[0], MTBTool.ConvertCan29Long(data, 1), MTBTool.ConvertCan29Long(data, 5));
							    }
							    else if (cmdNr == (short)MasterAddressEnum.MSG_ID_CTXX_LAMP_0)
							    {
							        m_Device.UpdateComponentIsBusy(m_ID, m_IsBusy | BusyState.Busy);
							    }
							    break;
							}
							case (short)CommandSubNr_Can29Monitoring.MotorPosMonAck:
							{
							    UpdatePosition(MTBTool.ConvertCan29Short(data, 1));
							    break;
							}
							case (short)CommandSubNr_Can29Monitoring.MotorSetMonAck:
							{
							    UpdateSettled(MTBTool.ConvertCan29Short(data, 1));
							    // Settled clears the busy state only when no move is in progress,
							    // so the end of a move is not cut short.
							    if ((m_IsBusy & BusyState.Moving) == 0)
							        m_Device.UpdateComponentIsBusy(m_ID, BusyState.Idle);
							    break;
							}
							case (short)CommandSubNr_Can29Monitoring.MotorStatusMonAck:
							{
							    m_BaseCan29StandsComponent.ProcessStatus(MTBTool.ConvertCan29Long(data, 1), false);
							    break;
							}
						} //end of switch
						break;
					}
                case (short)CommandClass.cmdClassSys:
                    switch (cmdSubNr)
                    {
                        // Set acknowledgements of both the locked and unlocked kinds end a pending
                        // command: an error byte is reported, the process ID is released, and
                        // waiters are signalled.
                        case (short)CommandSubNr_CTxx.LampThermalPosSet:
                        case (short)CommandSubNr_CTxx.LampThermalPosSetLocked:
                        case (short)CommandSubNr_Traxx.MotorSetParam:
                        case (short)CommandSubNr_Traxx.MotorSetParamLocked:
                            // A non-zero fifth byte is an error code, reported with the tag stored
                            // at RequestID; shorter payloads count as success.
                            if (data.Length >= 5 && data[4] != 0) m_BaseCan29StandsComponent.OnCan29Error(data[4], ((MTBCtrlCanPortDevice)m_Device).CanProcIDs.GetTag(PID));
                            ((MTBCtrlCanPortDevice)m_Device).CanProcIDs.ReleaseID(PID);
                            OnCompleted();
                            break;
                    }
                    break;
			}
		}

        #region ICtrl Implementation

		/// <summary>
		/// Initializes the component from the config file.
		/// </summary>
		/// <param name="node">XMLNode containing the config of the component.</param>
        /// <param name="toCompare"><see cref="MTBCtrlIdent"/> data of the component.</param>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
		{
			if (log.IsDebugEnabled) log.Debug("InitFromXML");

			base.InitFromXML(node, toCompare);
			try
			{
                // The simulator gets the CAN ID, the motorization and the four AD limits, narrowed
                // to short. Configured values outside the short range would wrap.
                base.InitSimulationComponent(node, new object[] { m_Device.SimulationDevice, CanID.ToString(), ((int)m_Motorization).ToString(), (short)m_MinPositionADValue, (short)m_MaxPositionADValue, (short)m_TypADDeviation, (short)m_MaxADDeviation});
			}
			catch (Exception e)
			{
				// Any failure building the simulation is reported as a configuration-file error
				// naming this lamp.
				throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.MTBCfgFileExcpt, e, new object[] {String.Concat("LampCan29Stands \"", Name, "\"")});
			}
		}

		/// <summary>
		/// Initializes the component from the hardware. This method will be called while the setup is starting.
		/// </summary>
		/// <returns>True if the component has been initialized successfully.</returns>
		public override bool InitFromHardware()
		{
			if (!base.InitFromHardware()) return false;

			try
			{
				object message = null;
                
				int value = 0;
                byte[] data = new byte[] { (byte)m_CanID};

                // Readback of the maximum lamp position. The hardware value must equal the
                // configured MaxPositionADValue, or setup stops with a configuration change.
                bool ok = ((MTBCtrlCanPortDevice)m_Device).CanPort.SendReadCan29Msg((short)((MTBCtrlCanPortDevice)m_Device).CanNodeAddress, (short)NodeAddressEnum.Master, (short)DLC29Enum.Can29Readback, 
                    (short)MasterAddressEnum.MSG_ID_CTXX_LAMP_0, (short)CommandSubNr_CTxx.LampThermalPosRead, data, out message, ((MTBCtrlCanPortDevice)m_Device).CanProcID);
                if (ok)
                {
                    value = MTBTool.ConvertCan29Short((byte[])message, 1);
                    if (value != m_MaxPositionADValue)
                    {
                        ConfigurationHasChanged = true;
                        TraceConfigChanged("MaxPosition", value.ToString(), m_MaxPositionADValue.ToString());
                        return false;
                    }
                    // From here value is reused: first it holds the monitoring flag, then the
                    // status word.
                    ok = m_BaseCan29StandsComponent.ReadMonitoringStatus(out value);
                }
                if (ok)
                {
                    // A flag of 1 means the hardware is already monitoring. Monitoring is then
                    // started locally and the status comes from its cache instead of another read.
                    if (value == 1) 
                    {
                        StartMonitoring("MainCtrl");
                        value = m_BaseCan29StandsComponent.Status;
                    }
                    else
                    {
                        ok = m_BaseCan29StandsComponent.ReadStatus(out value);
                    }
                }
                if (ok)
                {
                    int motorization;
                    // Bits 2 and 3 of the status word hold the motorization. For example, status
                    // 0x08 gives (0x08 >> 2) & 3 = 2, which must match the configuration.
                    if ((motorization = (value >> 2) & 3) != (int)m_Motorization)
                    {
                        ConfigurationHasChanged = true;
                        TraceConfigChanged("Motorization", motorization.ToString(), m_Motorization.ToString());
                        return false;
                    }

                    m_BaseCan29StandsComponent.ProcessStatus(value, false);
                }
                
                // Runs even if an earlier read failed. Either failure is reported as a
                // communication error.
                ok &= m_BaseCan29StandsComponent.InitUnits();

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
				throw new MTBException(MTBResource.Instance.GetResString("errInitFromHW"), MTBExceptionCode.InitFromHardwareExcpt, e);
			}
			return true;
		}

		/// <summary>
		/// Moves the device to position.
		/// </summary>
		/// <param name="position">Target position of the device.</param>
		/// <param name="mode">Synchronous mode or asynchronous mode. Only used in OC.</param>
		/// <param name="timeout">Timeout in ms.</param>
		/// <returns>True if the command has been sent successfully.</returns>
		public override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
		{
            if (!base.SetPositionCmd(position, mode, timeout)) return false;
			// Checked after the base call, so the base may already have changed state for a target
			// that is then rejected here.
			if (position < m_MinPositionADValue || position > m_MaxPositionADValue) return false;

			m_TargetPosition = position;
			OnTargetPositionChanged(position);
		    // The process ID timeout adds 100 ms to the caller's timeout (or to m_SyncTimeout when
		    // none is given), leaving room for the acknowledgement before the wait ends. The
		    // position is stored as the tag for error reports.
		    short PID = ((MTBCtrlCanPortDevice)m_Device).CanProcIDs.RequestID((timeout > 0 ? timeout : m_SyncTimeout) + 100, new ProcessIDTimeoutFunc(OnCompleted), m_ID, position);
			// Payload is the CAN ID byte followed by the position as a CAN29 short.
			byte[] data = MTBTool.ConvertCan29Data(new object[] { (byte)m_CanID, (short)position });
			if ( ((MTBCtrlCanPortDevice)m_Device).CanPort.SendMessage(CZCom_MessageType.CZCOM_NrMsg, 
                    (short)((MTBCtrlCanPortDevice)m_Device).CanNodeAddress, (short)NodeAddressEnum.Master, (short)DLC29Enum.Can29, (short)MasterAddressEnum.MSG_ID_CTXX_LAMP_0, 
                    m_IsLocked ? (short)CommandSubNr_CTxx.LampThermalPosSetLocked : (short)CommandSubNr_CTxx.LampThermalPosSet, PID, data) == false)
			{
				((MTBCtrlCanPortDevice)m_Device).CanProcIDs.ReleaseID(PID);
				return false;
			}
			return DoSynchronous(mode, timeout);
		}

		/// <summary>
		/// Reads the position from hardware.
		/// </summary>
		/// <returns>Position</returns>
		public override int ReadPosition()
		{
			// Without motorization, the cached position is returned and nothing is sent.
			if (Motorization == MTBMotorization.None) return m_Position;		// nohting to do

			object message;
            byte[] data = new byte[] { (byte)m_CanID};
            if (((MTBCtrlCanPortDevice)m_Device).CanPort.SendReadCan29Msg((short)((MTBCtrlCanPortDevice)m_Device).CanNodeAddress,
                    (short)NodeAddressEnum.Master, (short)DLC29Enum.Can29Readback, (short)MasterAddressEnum.MSG_ID_CTXX_LAMP_0, 
                    (short)CommandSubNr_CTxx.LampThermalPosSet, data, out message, ((MTBCtrlCanPortDevice)m_Device).CanProcID) == false) 
				return -1;

			// The position is a short at byte 1 of the reply. A failed read returns -1, which lies
			// outside the valid AD range.
			return MTBTool.ConvertCan29Short((byte[])message, 1);
		}

		/// <summary>
		/// Writes the 3200k command to hardware.
		/// </summary>
		/// <param name="onOff"><see cref="MTBOnOff"/> The requested onoff state of the 3200k.</param>
		/// <param name="mode">Synchronous mode or asynchronous mode. Only used in OC.</param>
		/// <param name="timeout">Timeout in ms.</param>
		/// <returns><see lange="true"/> if the command has been sent successfully.</returns>
		protected override bool Set3200KCmd(MTBOnOff onOff, MTBCmdSetModes mode, int timeout)
		{
			// The event is reset before sending, so an acknowledgement from an earlier command
			// cannot satisfy this wait.
			m_SettledEvent.Reset();
			m_Device.UpdateComponentIsBusy(m_ID, BusyState.Moving);
			// Parameter value 0x02 means 3200K on and 0x01 means off. It goes through the same
			// parameter command as on/off, whose values are 0x01 and 0x00, and Read3200K checks
			// for 0x02.
			byte[] data = new byte[] { (byte)m_CanID, (onOff == MTBOnOff.OnOn) ? (byte)0x02 : (byte)0x01};
            // The shared port process ID is used here, not a requested one. Completion therefore
            // depends on the acknowledgement reaching OnCompleted.
            if (((MTBCtrlCanPortDevice)m_Device).CanPort.SendMessage(CZCom_MessageType.CZCOM_NrMsg, 
                    (short)((MTBCtrlCanPortDevice)m_Device).CanNodeAddress, (short)NodeAddressEnum.Master, (short)DLC29Enum.Can29, 
                    (short)MasterAddressEnum.MSG_ID_TRAXX_0, m_IsLocked ? (short)CommandSubNr_Traxx.MotorSetParamLocked : (short)CommandSubNr_Traxx.MotorSetParam, 
                    ((MTBCtrlCanPortDevice)m_Device).CanProcID, data) == false)
			{
				m_Device.UpdateComponentIsBusy(m_ID, BusyState.Idle);
				return false;
			}
			return DoSynchronous(mode, timeout);
		}

        /// <summary>
        /// Writes the On/Off command to hardware.
        /// </summary>
        /// <param name="onOff"><see cref="MTBOnOff"/> The requested onoff state of the device.</param>
        /// <param name="mode">Synchronous mode or asynchronous mode. Only used in OC.</param>
        /// <param name="timeout">Timeout in ms.</param>
        /// <returns><see lange="true"/> if the command has been sent successfully.</returns>
        protected override bool SetOnOffCmd(MTBOnOff onOff, MTBCmdSetModes mode, int timeout)
		{
			m_SettledEvent.Reset();
			m_Device.UpdateComponentIsBusy(m_ID, BusyState.Moving);
			// On is 0x01 and off is 0x00. ReadOnOff treats any non-zero value, including 0x02, as
			// on.
			byte[] data = new byte[] { (byte)m_CanID, (onOff == MTBOnOff.OnOn) ? (byte)0x01 : (byte)0x00};
            if (((MTBCtrlCanPortDevice)m_Device).CanPort.SendMessage(CZCom_MessageType.CZCOM_NrMsg, 
                    (short)((MTBCtrlCanPortDevice)m_Device).CanNodeAddress, (short)NodeAddressEnum.Master, (short)DLC29Enum.Can29, 
                    (short)MasterAddressEnum.MSG_ID_TRAXX_0, m_IsLocked ? (short)CommandSubNr_Traxx.MotorSetParamLocked : (short)CommandSubNr_Traxx.MotorSetParam, 
                    ((MTBCtrlCanPortDevice)m_Device).CanProcID, data) == false)
			{
				m_Device.UpdateComponentIsBusy(m_ID, BusyState.Idle);
				return false;
			}
			return DoSynchronous(mode, timeout);
		}

		/// <summary>
		/// Reads the 3200K command from hardware.
		/// </summary>
		/// <returns>'<see cref="MTBOnOff"/> The state of the 3200K mode.</returns>
		protected override MTBOnOff Read3200K()
		{
			object message;
			byte[] data = new byte[] { (byte)m_CanID};
            if (((MTBCtrlCanPortDevice)m_Device).CanPort.SendReadCan29Msg((short)((MTBCtrlCanPortDevice)m_Device).CanNodeAddress, 
                    (short)NodeAddressEnum.Master, (short)DLC29Enum.Can29Readback, (short)MasterAddressEnum.MSG_ID_TRAXX_0, 
                    (short)CommandSubNr_Traxx.MotorSetParam, data, out message, ((MTBCtrlCanPortDevice)m_Device).CanProcID) == false)
				return MTBOnOff.OnOff;

			// Only 0x02 counts as 3200K on. A failed read is reported as off.
			if (((byte[])message)[1] != 0x02)
				return MTBOnOff.OnOff;
			return MTBOnOff.OnOn;
		}

        /// <summary>
        /// Reads the On/Off from hardware.
        /// </summary>
        /// <returns>The On/Off state of the device.</returns>
        protected override MTBOnOff ReadOnOff()
		{
		    object message;
			byte[] data = new byte[] { (byte)m_CanID};
            if (((MTBCtrlCanPortDevice)m_Device).CanPort.SendReadCan29Msg((short)((MTBCtrlCanPortDevice)m_Device).CanNodeAddress, 
                    (short)NodeAddressEnum.Master, (short)DLC29Enum.Can29Readback, 
                    (short)MasterAddressEnum.MSG_ID_TRAXX_0, 
                    (short)CommandSubNr_Traxx.MotorSetParam, data, out message, ((MTBCtrlCanPortDevice)m_Device).CanProcID) == false) 
				return MTBOnOff.OnOff;

			// A failed read is reported as off, the same as a zero byte.
			if (((byte[])message)[1] == 0x00)
				return MTBOnOff.OnOff;
			return MTBOnOff.OnOn;
		}

        /// <summary>
		/// Starts the monitoring.
		/// </summary>
		/// <param name="clientID">Client id that wants to receive the monitoring messages.</param>
		/// <returns>True if monitoring was successfully started, false if not.</returns>
		public override bool StartMonitoring(string clientID)
		{
            if (!base.StartMonitoring(clientID)) 
                return false;

            // Position is read first, then status, then on/off and 3200K. A status read failure
            // returns false after the position has already been updated.
            UpdatePosition(ReadPosition());

            int statusBits;
            if (!m_BaseCan29StandsComponent.ReadStatus(out statusBits))
                return false;
            m_BaseCan29StandsComponent.ProcessStatus(statusBits, true);

            // Change events fire before the cached fields are updated, so handlers reading the
            // cached fields see the old value.
            MTBOnOff onoff = ReadOnOff();
            OnOnOffChanged(onoff);
            m_OnOff = onoff;

            onoff = Read3200K();
            On3200KChanged(onoff);
            m_3200K = onoff;
            return true;
        }

        /// <summary>
        /// Locking is delegated to the shared stand helper. Set commands then use the Locked
        /// command variants while m_IsLocked is set.
        /// </summary>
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
