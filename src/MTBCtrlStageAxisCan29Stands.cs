/*
 * Drives one stage axis over a CAN29 port. It extends the generic CAN29 axis with stage defaults
 * and with behaviour that depends on the controller model. Init fetches the shared stage object,
 * and every busy, settled and monitoring update later goes to it, so Init must run before any of
 * them. InitFromHardware reads the controller type from the unit's software info string and keeps
 * it in m_ControllerType. Until then the type is Unknown, and the move-mode, continual and stop
 * methods treat the axis as a non-ITK controller or fall back to base behaviour.
 */
using System;
using System.Reflection;

using log4net;
using MTBKernelCan29;

using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;
using ZENLELIO.MTB.MicGeneral;

namespace ZENLELIO.MTB.MicControl
{
	public class MTBCtrlStageAxisCan29Stands : MTBCtrlAxisCan29Stands, IMTBStageAxis
	{
        #region Fields

        /// <summary>
        /// Per-class logger; here it only records a failed controller-type parse.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Used Stage
		/// </summary>
		protected MTBCtrlStage m_Stage;

        /// <summary>
        /// controller type of the axis
        /// </summary>
        protected ControllerType m_ControllerType;
		#endregion

        #region Enums

        protected enum ControllerType
        {
            Unknown = 0,
            ITK = 1,
            TANGO = 2,
            MCU2008 = 3
        } 
        #endregion

        #region Ctor
        /// <summary>
        /// Stage defaults: no on/off switch, both software limits present and enabled at 0, and
        /// calibration still pending. The controller type stays Unknown until it is read from the
        /// hardware.
        /// </summary>
        public MTBCtrlStageAxisCan29Stands( MTBCtrlDevice device, int axisNum )
			: base( device )
		{
			m_HasOnOff = false;
			m_OnOff = MTBOnOff.On;
			m_CalibrationModes = MTBCalibrationModes.Load | MTBCalibrationModes.Home | MTBCalibrationModes.HP32769;
			m_CalibrationMode = MTBCalibrationModes.ToBeCalibrated;
			m_HasLoadWork = false ;
			m_LoadWorkType = MTBLoadWorkPosition.Near;
			m_HasSWLimit = MTBLimits.Lower | MTBLimits.Upper;
			m_UpperSWLimit = 0;
			m_LowerSWLimit = 0;
			m_IsOnSWLimit = MTBLimits.None;
			m_IsUpperSWLimitEnabled = true;
			m_IsLowerSWLimitEnabled = true;
            m_HasContinualAcceleration = true;
			m_MeasurementOrigin = 0;
			m_CoordinateDirection = MTBDirection.Forward;
			m_InvertDirectionSimulated = 1;
            m_ControllerType = ControllerType.Unknown;
        }
		#endregion

        #region Protected methods
        /// <summary>
        /// Queries the unit only while the type is Unknown, so a recognised type is read once and
        /// then served from the field. A failed CAN read or a failed conversion returns Unknown
        /// without caching it, so the next call tries again.
        /// </summary>
        protected ControllerType GetControllerType()
        {
            if (m_ControllerType == ControllerType.Unknown)
            {
                // read controller from unit
                object info;
                if (!((MTBCtrlCanPortDevice)m_Device).CanPort.SendReadCan29Msg((short)m_CanID, (short)NodeAddressEnum.Master, (short)DLC29Enum.Can29Readback, (short)CommandClass.cmdClassSW, 9, "", out info, ((MTBCtrlCanPortDevice)m_Device).CanProcID, 0))
                {
                    return ControllerType.Unknown;
                }
                string str;
                try
                {
                    // Lower-casing makes the substring checks below case-insensitive.
                    str = MTBTool.ByteArrayToString((byte[])info).ToLower();
                }
                catch (Exception ex)
                {
                    // Any exception from casting or converting the reply is logged and reported as
                    // Unknown instead of being thrown.
                    log.Error("GetControllerType() failed for " + base.Name, ex);
                    return ControllerType.Unknown;
                }
                // The checks run in order, so a string that contains both "tango" and "mcu"
                // becomes TANGO. A string with none of the substrings leaves the field Unknown.
                if (str.Contains("tango"))
                {
                    m_ControllerType = ControllerType.TANGO;
                }
                else if (str.Contains("_motv"))
                {
                    m_ControllerType = ControllerType.ITK;
                }
                else if (str.Contains("mcu"))
                {
                    m_ControllerType = ControllerType.MCU2008;
                }
            }
            return m_ControllerType;
        }

        #endregion

        #region overrides
        /// <summary>
        /// Initialize driver control
        /// </summary> 
        public override void Init()
        {
            base.Init();
            // Must come after base.Init. Later calls send busy, settled and monitoring updates to
            // the stage fetched here.
            m_Stage = (MTBCtrlStage)m_Device.GetComponentFullConfig("MTBStage");
        }

        /// <summary>
        /// Read values from control unit
        /// </summary>
        /// <returns>false: driver config entry is invalid (e.g. axis not available), otherwise true</returns>
        public override bool InitFromHardware()
        {
            bool retVal = base.InitFromHardware();
            if (!retVal)
            {
                return false;
            }

            try
            {
                // determine controller type
                switch (GetControllerType())
                {
                    // Storing TANGO for an unrecognised unit makes the later type checks treat it
                    // like a TANGO controller. It also stops GetControllerType from querying the
                    // unit again.
                    case ControllerType.Unknown:
                        // default: 
                        m_ControllerType = ControllerType.TANGO;
                        break;
                    // ITK also has continual speed and acceleration disabled in the overrides
                    // below.
                    case ControllerType.ITK:
                        // no continual acceleration-command
                        m_HasContinualAcceleration = false;
                        break;
                    default:
                        // TANGO, MCU
                        break;
                }
            }
            catch (Exception ex)
            {
                // Only exceptions from the type switch reach here; a failed base init has already
                // returned false.
                base.ConfigurationHasChanged = true;
                throw new MTBException(MTBResource.Instance.GetResString("errInitFromHW"), MTBExceptionCode.StageInitFailed, ex);
            }

            if (base.IsMonitoring)
            {
                m_Stage.StartMonitoring("MainCtrl");
            }
            // A failed closed-loop read gives Off rather than an error.
            m_ClosedLoopOnOff = this.ReadClosedLoop();
            return retVal;
        }


        /// <summary>
        /// Specifies if axis is in busy state (positioning, moving...)
        /// </summary>
        public override BusyState IsBusyState
        {
            get
            {
                return base.IsBusyState;
            }
            set
            {
                // The order differs by direction. When the axis becomes busy, the stage is updated
                // before the axis state. When it becomes idle, the axis state is set first and the
                // stage is told afterwards.
                if (value != BusyState.No_Busy)
                {
                    m_Stage.UpdateBusy(value);
                    base.IsBusyState = value;
                }
                else
                {
                    base.IsBusyState = value;
                    m_Stage.UpdateBusy(value);
                }
            }
        }

        /// <summary>
        /// Forces No_Busy while the stage handles the settled event, then restores the previous
        /// state. Both assignments go through the setter, so the stage also gets two UpdateBusy
        /// calls.
        /// </summary>
        public override void OnPositionSettled(int position)
        {
            base.OnPositionSettledRaw(position);
            BusyState oldState = IsBusyState;
            IsBusyState = BusyState.No_Busy;
            m_Stage.UpdateSettled();
            IsBusyState = oldState;
        }

        protected override MTBOnOff ReadClosedLoop()
        {
            object response = null;
            // The request payload is the axis CAN id as one byte. A non-zero reply byte at index 1
            // means closed loop is on.
            byte[] data = new byte[] { (byte)m_CanID };
            if (!((MTBCtrlCanPortDevice)m_Device).CanPort.SendReadCan29Msg((short)m_CanID, (short)NodeAddressEnum.Master, (short)DLC29Enum.Can29Readback, 95, 160, data, out response, ((MTBCtrlCanPortDevice)m_Device).CanProcID, 0))
            {
                return MTBOnOff.Off;
            }
            return (((byte[])response)[1] > 0) ? MTBOnOff.On : MTBOnOff.Off;
        }

        protected override byte GetPositionMoveMode(MTBCmdSetModes mode)
        {
            // Only TANGO and MCU2008 use this encoding; ITK and Unknown fall back to the base
            // encoding. The low two bits pick the move kind: relative 1, absolute 2, hard 3,
            // checked in that order. Bit 2 skips the load position and bit 3 skips the software
            // limits. Example: SetAbsolute|SetWithoutSWLimits gives 2|8 = 10.
            if (m_ControllerType != ControllerType.ITK && m_ControllerType != ControllerType.Unknown)
            {
                byte posMode = 0;
                if ((mode & MTBCmdSetModes.SetRelative) == MTBCmdSetModes.SetRelative)
                {
                    posMode = 1;
                }
                else if ((mode & MTBCmdSetModes.SetAbsolute) == MTBCmdSetModes.SetAbsolute)
                {
                    posMode = 2;
                }
                else if ((mode & MTBCmdSetModes.SetHard) == MTBCmdSetModes.SetHard)
                {
                    posMode = 3;
                }

                if ((mode & MTBCmdSetModes.SetWithoutLoad) == MTBCmdSetModes.SetWithoutLoad)
                {
                    posMode |= 4;
                }
                if ((mode & MTBCmdSetModes.SetWithoutSWLimits) == MTBCmdSetModes.SetWithoutSWLimits)
                {
                    posMode |= 8;
                }
                return posMode;
            }
            else
            {
                return base.GetPositionMoveMode(mode);
            }

        }

        public override int ReadContinualSpeed()
        {
            // ITK has no continual speed command, so the read returns 0 without asking the unit.
            if (m_ControllerType == ControllerType.ITK)
            {
                return 0;
            }
            else
            {
                return base.ReadContinualSpeed();
            }
        }

        public override bool SetContinualSpeedCmd(int speed)
        {
            // The set is refused on ITK without sending anything.
            if (m_ControllerType == ControllerType.ITK)
            {
                return false;
            }
            else
            {
                return base.SetContinualSpeedCmd(speed);
            }
        }

        public override int ReadContinualAcceleration()
        {
            // Mirrors m_HasContinualAcceleration being cleared for ITK in InitFromHardware.
            if (m_ControllerType == ControllerType.ITK)
            {
                return 0;
            }
            else
            {
                return base.ReadContinualAcceleration();
            }

        }

        public override bool SetContinualAccelerationCmd(int accel)
        {
            // Refused on ITK without sending, like the speed setter.
            if (m_ControllerType == ControllerType.ITK)
            {
                return false;
            }
            else
            {
                return base.SetContinualAccelerationCmd(accel);
            }
        }

        public override bool StopCmd()
        {
            bool retVal = true;
            // ITK uses the base stop. Every other type, Unknown included, sends command 27 to
            // MSG_ID_TRAXX_1 with the axis CAN id and a zero byte.
            if (m_ControllerType == ControllerType.ITK)
            {
                return base.StopCmd();
            }
            else
            {
                byte[] data = MTBTool.ConvertCan29Data((byte)m_CanID, (byte)0);
                retVal = this.SendMessage(27, (short)MasterAddressEnum.MSG_ID_TRAXX_1, 0, data);
            }
            return retVal;
        } 
        #endregion
	}
}
