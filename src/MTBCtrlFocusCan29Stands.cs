using System;
using CZCANSRVLib;
using ZENLELIO.MTB.Api;

using System.Threading;
using System.Globalization;
using MTBKernelCan29;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Implementation of <see cref="ZENLELIO.MTB.Api.IMTBFocus"/>.
    /// Control class for component controlled via CAN V29 Stands.
    /// </summary>
    /// <remarks>
    /// XML-Configuration
    /// <code>
    ///	&lt;!-- Focus CAN29 --&gt;
    ///	&lt;component name="MTBFocus"&gt;
    ///	</code>
    //	Following definition is mandatory!
    ///	<code>
    ///		&lt;class refid="Focus" /&gt;
    ///	</code>
    /// Mandatory definitions depending on hardware configuration (CanAdress, Motorization, MinPositionADValue, MaxPositionADValue, TypADDeviation, MaxADDeviation):
    /// <code>
    ///		&lt;CanAdress refid="7" /&gt;
    ///		&lt;Motorization refid="2" /&gt;
    ///		&lt;MinPositionADValue refid="+00000" /&gt;
    ///		&lt;MaxPositionADValue refid="+32767" /&gt;
    ///		&lt;TypADDeviation refid="+00020" /&gt;
    ///		&lt;MaxADDeviation refid="0" /&gt;
    ///	</code>
    /// Mandatory defaulted definitions:
    /// <code>
    ///		&lt;InvertDirection controllingSoftware="MTBZenCoreSim" refid="0"/&gt;
    ///		&lt;MeasurementOrigin controllingSoftware="MTBZenCoreSim" refid="0"/&gt;
    ///		&lt;CoordinateDirection refid="0"/&gt;
    ///	</code>
    /// This component interface is available if minimum one of the following conditions apply:
    /// <code>
    ///		&lt;If ApplicationVersion &lt; 2 and ApplicationVersion &gt; 1.315 or
    ///		&lt;If ApplicationVersion &lt; 3 and ApplicationVersion &gt; 2.105 or
    ///		&lt;If ApplicationVersion &gt; 3:
    ///			ContinualSpeed and ContinualAcceleration are available, definitions are mandatory:
    ///			&lt;MinDynamicFactorADValue refid="1" /&gt;
    ///			&lt;MaxDynamicFactorADValue refid="100" /&gt;
    /// </code>
    /// 
    /// <code>
    ///	&lt;/component&gt;
    ///	</code>
    /// </remarks>
    public class MTBCtrlFocusCan29Stands : MTBCtrlAxisCan29Stands, IMTBFocus
	{
		/// <summary>
		/// Logger named after the declaring type, so focus messages can be filtered apart from
		/// other axes.
		/// </summary>
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Zero means not yet read; the ApplicationVersion getter treats zero as "fetch from
        /// hardware".
        /// </summary>
        private float m_ApplicationVersion = 0f;

        /// <summary>
        /// Event to sync moving processes
        /// </summary>
        protected AutoResetEvent m_StoppedEvent;

        /// <summary>
        /// True if ContinualSpeed and ContinualAcceleration are available, false if not.
        /// </summary>
        protected bool m_SpeedAndAccelAvailable;

        #region constructor
        /// <summary>
        /// Public constructor.
        /// </summary>
        /// <param name="device"><see cref="MTBCtrlDevice"/> the device this object belongs to.</param>
        public MTBCtrlFocusCan29Stands(MTBCtrlDevice device)
            : base(device)
        {
            // default values, will be overwritten by reading from hardware or configuration file!
            m_HasOnOff = false;
            m_OnOff = MTBOnOff.OnOn;
            m_CalibrationModes = MTBCalibrationModes.CalibrationIsAlwaysDone;
            m_CalibrationMode = MTBCalibrationModes.CalibrationIsNeverDone;
            m_HasLoadWork = true;
            m_LoadWorkType = MTBLoadWorkPosition.None;
            m_HasSWLimit = MTBLimits.VirtBoth;
            m_UpperSWLimit = 0;
            m_LowerSWLimit = 0;
            m_IsOnSWLimit = MTBLimits.OffNone;
			m_IsUpperSWLimitEnabled = true;
			m_IsLowerSWLimitEnabled = true;
            m_HasContinualAcceleration = true;
            m_MeasurementOrigin = 0;
            m_CoordinateDirection = MTBDirection.Positive;
            m_InvertDirectionSimulated = 1;
            m_StoppedEvent = new AutoResetEvent(false);

        }
        #endregion constructor

        /// <summary>
        /// Application version of focus firmware (major.minor)
        /// </summary>
        /// <returns>Application version as float</returns>
        public float ApplicationVersion
        {
            get
            {
                // Cached after the first successful read. A failed read returns 0 without caching,
                // so the next access asks the hardware again.
                if (m_ApplicationVersion == 0)
                {
                    object message;
                    // Readback of the software application identifier. A send or read failure
                    // yields 0 and leaves the cache empty.
                    if (((MTBCtrlCanPortDevice)m_Device).CanPort.SendReadCan29Msg((short)NodeAddressEnum.Slave29, (short)NodeAddressEnum.Master, (short)DLC29Enum.Can29Readback, (short)CommandClass.cmdClassSW, (short)Cmd_NrSW.cmdApplicationIdentifier, "", out message, ((MTBCtrlCanPortDevice)m_Device).CanProcID) == false) return 0;
                    string appVersion;
                    try
                    {
                        // Only the first six characters are kept, for example "3.0150" for
                        // major.minor. A reply shorter than six characters throws and is logged,
                        // and 0 is returned.
                        appVersion = MTBTool.ByteArrayToString((byte[])message).Substring(0, 6);
                    }
                    catch (Exception ex)
                    {
                        log.Error("GetApplicationVersion() failed for " + Name, ex);
                        return 0;
                    }
                    // Parsed with the invariant culture so the decimal point is read the same
                    // under every system locale. This parse sits outside the try, so a non-numeric
                    // string throws to the caller.
                    m_ApplicationVersion = float.Parse(appVersion, CultureInfo.InvariantCulture);
                }
                return m_ApplicationVersion;
            }
        }

        /// <summary>
        /// Called both by the stop acknowledgement and by the process-ID timeout, so StopCmd wakes
        /// up in either case.
        /// </summary>
        private void OnStopCompleted()
        {
            m_StoppedEvent.Set();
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

            // The base class gets every message first. The filters below only decide whether the
            // stop acknowledgement applies to this axis.
            base.AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
            
            if (message != DBNull.Value)
            {
                data = (byte[])message;
            }

            if (data == null || data.Length == 0) return;

            // The first byte must be this axis's CAN ID or one of the values 0 and 1; anything
            // else is meant for another node.
            if (data[0] != m_CanID && data[0] != 0 && data[0] != 1) return;
            if (msgType != CZCom_MessageType.CZCOM_NrMsg) return;
            if (sourceAddr != (short)((MTBCtrlCanPortDevice)m_Device).CanNodeAddress) return;
            // Only the two TRAXX message IDs can carry the stop acknowledgement.
            if (cmdNr != (short)MasterAddressEnum.MSG_ID_TRAXX_1 && cmdNr != (short)MasterAddressEnum.MSG_ID_TRAXX_0) return;
            if (cmdClass == (short)CommandClass.cmdClassSys)
            {
                // This acknowledgement answers the stop sent by StopCmd. The process ID is
                // released before the waiting thread is signalled.
                if (cmdSubNr == (short)Cmd_NrSys.cmd300kMotorIOTestAck)
                {
                    ((MTBCtrlCanPortDevice)m_Device).CanProcIDs.ReleaseID(PID);
                    OnStopCompleted();
                }
            }
        }

        /// <summary>
        /// Initialize component.
        /// </summary>
        public override void Init()
        {
            base.Init();
            // Looked up only after base.Init, so the root device already has the component
            // configuration loaded.
            m_ObjectiveChanger = (MTBCtrlObjectiveChangerCan29Stands)Device.Root.GetComponentFullConfig("MTBObjectiveChanger");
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
                // If the firmware version cannot be read, it is assumed to be 3.0. This enables
                // the newer stop path only if a later read returns a version above 3.0.
                if (ApplicationVersion == 0)
                    m_ApplicationVersion = 3.0f;
            }
            catch (Exception e)
            {
                ConfigurationHasChanged = true;
                // Marks the configuration as changed so the setup is re-examined, then wraps the
                // cause in the init-from-hardware error.
                throw new MTBException(MTBResource.Instance.GetResString("errInitFromHW"), MTBExceptionCode.InitFromHardwareExcpt, e);
            }
            // Speed and acceleration need focus firmware 3.0 or later and a device firmware inside
            // one of the listed windows. For example, device 2.2 qualifies while device 2.1 or
            // exactly 3.0 does not.
            if (m_ApplicationVersion >= 3.0f)
            {
                if (((m_Device.ApplicationVersion < 2.0f && m_Device.ApplicationVersion > 1.315f) ||
                        (m_Device.ApplicationVersion < 3.0f && m_Device.ApplicationVersion > 2.105f) ||
                          m_Device.ApplicationVersion > 3.0f))
                {
                    m_SpeedAndAccelAvailable = true;
                }
            }
            if (!m_SpeedAndAccelAvailable)
            {
                // Reports the lack of continual acceleration so callers do not offer it.
                m_HasContinualAcceleration = false;
            }

            return true;
        }

        /// <summary>
        /// Read speed
        /// </summary>
        /// <returns>Speed value</returns>
        public override int ReadContinualSpeed()
        {
            // Without support, speed reads as 0 and no bus traffic is sent.
            if (!m_SpeedAndAccelAvailable) return 0;
            return base.ReadContinualSpeed();
        }

        /// <summary>
        /// Write speed command
        /// </summary>
        /// <param name="speed">Speed</param>
        /// <returns>True if command has been sent successfully</returns>
        public override bool SetContinualSpeedCmd(int speed)
        {
            // Without support, writing speed is silently accepted and returns true. Acceleration
            // returns false in the same case, so the two differ for callers.
            if (!m_SpeedAndAccelAvailable) return true;
            return base.SetContinualSpeedCmd(speed);
        }

        /// <summary>
        /// Read acceleration
        /// </summary>
        /// <returns>Acceleration value</returns>
        public override int ReadContinualAcceleration()
        {
            if (!m_SpeedAndAccelAvailable) return 0;
            return base.ReadContinualAcceleration();
        }

        /// <summary>
        /// Write acceleration command
        /// </summary>
        /// <param name="accel">Acceleration</param>
        /// <returns>True if command has been sent successfully</returns>
        public override bool SetContinualAccelerationCmd(int accel)
        {
            if (!m_SpeedAndAccelAvailable) return false;
            return base.SetContinualAccelerationCmd(accel);
        }

        /// <summary>
        /// Stop Movement
        /// </summary>
        /// <returns>True if command has been sent successfully</returns>
        public override bool StopCmd()
        {
            // Only firmware above 3.0 gets a dedicated stop message with an acknowledgement. Older
            // firmware stops by moving with a value of 0.
            if (m_ApplicationVersion > 3.0f)
            {
                // The timeout callback also sets m_StoppedEvent, so the wait below ends even if
                // the acknowledgement is lost. A late signal of an earlier stop is cleared first.
                m_StoppedEvent.Reset();
                short PID = ((MTBCtrlCanPortDevice)m_Device).CanProcIDs.RequestID(m_SyncTimeout, new ProcessIDTimeoutFunc(OnStopCompleted), m_ID, null);
                // Payload is the CAN ID followed by a zero byte. If sending fails, the process ID
                // is released here because no acknowledgement will come.
                if (SendMessage((short)DLC29Enum.Can29, (short)MasterAddressEnum.MSG_ID_TRAXX_1, 0, PID, new byte[] { (byte)m_CanID, 0 }) == false)
                {
                    ((MTBCtrlCanPortDevice)m_Device).CanProcIDs.ReleaseID(PID);
                    return false;
                }
                // Waits at most one second, independent of m_SyncTimeout. A timeout is logged and
                // returned as false.
                bool ok = m_StoppedEvent.WaitOne(1000, false);
                if (ok == false) log.ErrorFormat("Timeout on waiting for finished stop command for {0}", ID);
                return ok;
            }
            else
                return MoveCmd(0, false);
        }

        /// <summary>
        /// To read the closed loop state from hardware.
        /// </summary>
        /// <returns><see cref="MTBOnOff"/> returns the closed loop state.</returns>
        protected override MTBOnOff ReadClosedLoop()
        {
            int st;
            // The closed-loop flag is refreshed only through ProcessStatus. If the status read
            // fails, the last cached value is returned.
            if (BaseCan29StandsComponent.ReadStatus(out st))
            {
                BaseCan29StandsComponent.ProcessStatus(st, false);
            }
            return m_ClosedLoopOnOff;
        }

        /// <summary>
        /// To convert the general motor movement mode into the can specific mode byte 
        /// </summary>
        /// <param name="mode"><see cref="MTBCmdSetModes"/> The movement mode to convert.</param>
        /// <returns>The can specific movement mode</returns>
        protected override byte GetPositionMoveMode(MTBCmdSetModes mode)
        {
            // The byte mapping below is used only with speed/accel support and focus firmware
            // 3.015 or later; otherwise the base mapping applies.
            if (!m_SpeedAndAccelAvailable || m_ApplicationVersion < 3.015f) return base.GetPositionMoveMode(mode);
            byte md = 0;
            // Normal takes precedence over Fastest, which takes precedence over Slowest. Values 1
            // to 3 use the low two bits.
            if ((mode & MTBCmdSetModes.Normal) == MTBCmdSetModes.Normal)
            {
                md = 0x01;
            }
            else if ((mode & MTBCmdSetModes.Fastest) == MTBCmdSetModes.Fastest)
            {
                md = 0x02;	// IOTestVelVert;
            }
            else if ((mode & MTBCmdSetModes.Slowest) == MTBCmdSetModes.Slowest)
            {
                md = 0x03;	// IOTestVelReleased;
            }
            // Flag bits are ORed on top of the speed value. For example, Fastest with
            // NoOptimization gives 0x02 | 0x04 = 0x06.
            if ((mode & MTBCmdSetModes.NoOptimization) == MTBCmdSetModes.NoOptimization)
            {
                md |= 0x04;
            }
            if ((mode & MTBCmdSetModes.IgnoreFreeWheel) == MTBCmdSetModes.IgnoreFreeWheel)
            {
                md |= 0x08;
            }
            return md;
        }

        /// <summary>
        /// Starts the monitoring
        /// </summary>
        /// <param name="clientID">Client id that wants to receive the monitoring messages.</param>
        /// <returns>True if monitoring was successfully started, false if not.</returns>
        public override bool StartMonitoring(string clientID)
        {
            if (!base.StartMonitoring(clientID)) 
                return false;

			// Speed and acceleration are read only when supported; otherwise the cached values
			// stay as they were.
			if (m_SpeedAndAccelAvailable)
			{
				// ReadContinualSpeed needed for initialization of branches
				m_ContinualSpeed = ReadContinualSpeed();
				m_ContinualAcceleration = ReadContinualAcceleration();
			}

			return true;
        }

        #region IMTBFocus Member

        /// <summary>
        /// Not implemented
        /// </summary>
        public IMTBFocusMapping Mapping
        {
            get
            {
                // Focus mapping is not provided; callers must handle null.
                return null;
            }
        }

        #endregion  // IMTBFocus Member
    }    // end of MTBCtrlFocusCan29Stands
}  //namespace
