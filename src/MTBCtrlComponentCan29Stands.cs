/*
 * Drives one stand component over a CAN29 port. It switches monitoring on and off, reads the
 * component's status word and monitoring state, and reads AD deviation, units and sample tables to
 * build or verify position scales. Lock and Unlock record ownership on the owning component and,
 * for stage components, send the BIOS a one-bit drive mask; RenewLock resends that mask only when
 * an incoming mask matches this component. ProcessStatus decodes status bits into settled, lamp,
 * limit, load/work, oil-stop, closed-loop and lock updates. The m_LockingChanging flag stops
 * ProcessStatus from calling Lock or Unlock while one of them is already running.
 */
using System;
using System.Reflection;
using log4net;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBCtrlComponentCan29Stands
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private const string MAIN_CTRL_CLIENT_ID = "MainCtrl";
        private const string MTB_SERVER_CLIENT_ID = "MTBServer";
        private const string NATIVE_UNIT = "native";

        private const short CONTROLLER_NODE_ADR = 16;
        private const short MSG_READ_MULTIPLE = 21;
        private const short MSG_READ = 24;
        private const short MSG_BIOS = 25;
        private const short MSG_MONITORING = 27;
        private const short BIOS_CMD = 160;

        private const short DEVICE_CMD_AD_DEVIATION = 6;
        private const short DEVICE_CMD_STATUS = 7;
        private const short DEVICE_CMD_UNITS = 8;
        private const short DEVICE_CMD_SAMPLES = 9;
        private const short DEVICE_CMD_MONITORING = 64;
        private const short DEVICE_CMD_MONITORING_DRIVE = 65;
        private const short BIOS_CMD_LOCK_DRIVE = 66;
        private const short BIOS_CMD_UNLOCK_DRIVE = 67;
        private const short BIOS_CMD_RENEW_LOCK = 68;

        private const byte ERROR_NO_INIT_CMD = 13;
        private const byte ERROR_POS_ABORTED = 18;

        /// <summary>
        /// The component this helper reads from and updates. The message calls cast its Device to
        /// MTBCtrlCanPortDevice (InitUnits also casts it to MTBCtrlCan29Device), so a device of
        /// another type makes them throw InvalidCastException.
        /// </summary>
        private MTBCtrlComponent m_MTBCtrlComponent;
        /// <summary>
        /// Command number sent with the monitoring and read messages; the BIOS lock messages use
        /// BIOS_CMD in this position instead.
        /// </summary>
        private short m_CmdNr;
        /// <summary>
        /// Last status word stored by ReadStatus; stays 0 until a read succeeds.
        /// </summary>
        private int m_Status;
        /// <summary>
        /// True while Lock or Unlock runs; ProcessStatus checks it so that a status word handled
        /// meanwhile does not start a nested Lock or Unlock.
        /// </summary>
        bool m_LockingChanging = false;

        public MTBCtrlComponentCan29Stands(MTBCtrlComponent mtbComponent, short cmdNr)
        {
            m_MTBCtrlComponent = mtbComponent;
            m_CmdNr = cmdNr;
            m_Status = 0;
            m_LockingChanging = false;
        }

        /// <summary>
        /// Returns the value cached by the last successful ReadStatus, not a fresh read.
        /// </summary>
        public int Status
        {
            get { return m_Status; }
        }

        /// <summary>
        /// Sends two monitoring messages with the same payload, first for DEVICE_CMD_MONITORING and
        /// then for DEVICE_CMD_MONITORING_DRIVE. The first send's result is ignored and only the
        /// second is returned; clientID is not used.
        /// </summary>
        public bool StartMonitoring(String clientID)
        {
            // Byte 0 addresses the component by CanID, byte 1 is the flag, here 1 for on.
            byte[] data = { (byte)m_MTBCtrlComponent.CanID, 1 };
            ((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanPort.SendMessage(CZCANSRVLib.CZCom_MessageType.SendMsg, (short)((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanNodeAddress, CONTROLLER_NODE_ADR, MSG_MONITORING, m_CmdNr, DEVICE_CMD_MONITORING, ((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanProcID, data);
            return ((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanPort.SendMessage(CZCANSRVLib.CZCom_MessageType.SendMsg, (short)((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanNodeAddress, CONTROLLER_NODE_ADR, MSG_MONITORING, m_CmdNr, DEVICE_CMD_MONITORING_DRIVE, ((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanProcID, data);
        }

        /// <summary>
        /// Same two messages as StartMonitoring with flag 0 in the second payload byte; again only
        /// the second send's result is returned.
        /// </summary>
        public bool StopMonitoring(String clientID)
        {
            byte[] data = { (byte)m_MTBCtrlComponent.CanID, 0 };
            ((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanPort.SendMessage(CZCANSRVLib.CZCom_MessageType.SendMsg, (short)((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanNodeAddress, CONTROLLER_NODE_ADR, MSG_MONITORING, m_CmdNr, DEVICE_CMD_MONITORING, ((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanProcID, data);
            return ((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanPort.SendMessage(CZCANSRVLib.CZCom_MessageType.SendMsg, (short)((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanNodeAddress, CONTROLLER_NODE_ADR, MSG_MONITORING, m_CmdNr, DEVICE_CMD_MONITORING_DRIVE, ((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanProcID, data);
        }

        /// <summary>
        /// Returns true when the lock is taken, or when MainCtrl or MTBServer asks while it is
        /// already locked. Returns false when the caller already holds it, and throws when another
        /// client holds it. m_LockingChanging stays set for the whole call and is cleared in
        /// finally, even when an exception leaves the method.
        /// </summary>
        public bool Lock(String clientID)
        {
            if (log.IsDebugEnabled)
                log.Debug("Lock ID " + clientID);

            m_LockingChanging = true;
            try
            {
                // MainCtrl is the identity ProcessStatus uses when the controller reports the lock
                // bit. It skips both the client registry check and the BIOS message.
                bool isMainCtrl = (clientID == MAIN_CTRL_CLIENT_ID);

                // When already locked nothing changes: LockerClientID keeps its current owner even
                // for MainCtrl or MTBServer, and no event is raised.
                if (m_MTBCtrlComponent.IsLocked)
                {
                    if (isMainCtrl || clientID == MTB_SERVER_CLIENT_ID)
                        return true; //Allowed from everywhere and "overwrites" owener
                    else if (m_MTBCtrlComponent.LockerClientID == clientID)
                        return false; //Allowed, but already owener
                    else
                        throw new MTBException(MTBResource.Instance.GetResString("errAlreadyLocked"), MTBExceptionCode.ErrClientAlreadyLocked);
                }
                else
                {   //just to be safe again:
                    // Any client other than MainCtrl must be registered in MTBClientMgr; otherwise
                    // the lock is refused with ErrClientNotAvailable before anything is sent.
                    if (!isMainCtrl && !m_MTBCtrlComponent.MTBClientMgr.Contains(clientID))
                        throw new MTBException(MTBResource.Instance.GetResString("errClientNotAvailable"), MTBExceptionCode.ErrClientNotAvailable, clientID);

                    //Special handling for can device (only subitem of stages):
                    if ((m_MTBCtrlComponent.Accessibility & (MTBAccessibility.SrcStage)) != 0 && !isMainCtrl)
                    {
                        // Splits CanID into a 64-bit bank and a bit. CanID 70 gives shifter 1 and
                        // mask 1<<6, and CanID 5 gives shifter 0 and mask 1<<5. ConvertCan29Data
                        // then packs the bank and the high and low 32-bit halves of the mask into
                        // the payload.
                        byte shifter = (byte)(m_MTBCtrlComponent.CanID > 63 ? 1 : 0);
                        ulong mask = (ulong)1 << (m_MTBCtrlComponent.CanID - shifter * 64);
                        byte[] data = MTBTool.ConvertCan29Data(shifter, (int)(mask >> 32), (int)mask);

                        //Send message to BIOS
                        object oReturn;
                        ((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanPort.SendReadCan29Msg((short)((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanNodeAddress, CONTROLLER_NODE_ADR, MSG_BIOS, BIOS_CMD, BIOS_CMD_LOCK_DRIVE, data, out oReturn, ((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanProcID, 0);
                    }
                    //Lock it:
                    m_MTBCtrlComponent.LockerClientID = clientID;
                    // The BIOS reply is not checked, so the local lock is recorded even if that
                    // send failed. OnMTBLockingChanged is raised only after IsLocked and the owner
                    // are set.
                    m_MTBCtrlComponent.IsLocked = true;
                    m_MTBCtrlComponent.OnMTBLockingChanged(true);

                    return true;
                }
            }
            finally
            {
                m_LockingChanging = false;
            }
        }

        /// <summary>
        /// For a caller other than MainCtrl, returns false without changes unless IsLockedForClient
        /// confirms it holds the lock. MainCtrl always proceeds, even when nothing is locked, and
        /// the call then still clears the owner and raises OnMTBLockingChanged(false).
        /// </summary>
        public bool Unlock(String clientID)
        {
            if (log.IsDebugEnabled)
                log.Debug("Unlock ID " + clientID);

            m_LockingChanging = true;
            try
            {
                bool isMainCtrl = (clientID == MAIN_CTRL_CLIENT_ID);

                if (!isMainCtrl && !m_MTBCtrlComponent.IsLockedForClient(clientID))
                    return false;

                //Special handling for can device (only subitem of stages):
                if ((m_MTBCtrlComponent.Accessibility & (MTBAccessibility.SrcStage)) != 0 && !isMainCtrl)
                {
                    // Same bank and bit encoding as in Lock, sent with BIOS_CMD_UNLOCK_DRIVE; the
                    // reply is not inspected.
                    byte shifter = (byte)(m_MTBCtrlComponent.CanID > 63 ? 1 : 0);
                    ulong mask = (ulong)1 << (m_MTBCtrlComponent.CanID - shifter * 64);
                    byte[] data = MTBTool.ConvertCan29Data(shifter, (int)(mask >> 32), (int)mask);

                    //Send message to BIOS
                    object oReturn;
                    ((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanPort.SendReadCan29Msg((short)((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanNodeAddress, CONTROLLER_NODE_ADR, MSG_BIOS, BIOS_CMD, BIOS_CMD_UNLOCK_DRIVE, data, out oReturn, ((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanProcID, 0);
                }


                //Unlock it
                m_MTBCtrlComponent.LockerClientID = "";
                m_MTBCtrlComponent.IsLocked = false;
                m_MTBCtrlComponent.OnMTBLockingChanged(false);

                return true;
            }
            finally
            {
                m_LockingChanging = false;
            }
        }

        /// <summary>
        /// Receives a bank and a 64-bit mask split into halves. It resends the lock-renew BIOS
        /// message only when this component is locked by a client other than MainCtrl and both the
        /// bank and the mask equal this component's own bit.
        /// </summary>
        public void RenewLock(byte shifter, Int32 highMask, Int32 loMask)
        {
            if (!m_MTBCtrlComponent.IsLocked || m_MTBCtrlComponent.IsLockedForClient(MAIN_CTRL_CLIENT_ID))
                return;
            // Rebuilds the 64-bit mask. The low half goes through UInt32 so that a set sign bit
            // does not fill the high word. Example: highMask 0 and loMask 0x20 give mask 0x20.
            ulong mask = ((ulong)highMask) << 32;
            mask |= (UInt32)loMask;
            // The expected mask is shifted using the incoming shifter. For CanID 70 and shifter 1
            // it is 1<<6, and the comparison below also requires myShifter to equal shifter.
            byte myShifter = (byte)(m_MTBCtrlComponent.CanID > 63 ? 1 : 0);
            ulong myMask = ((ulong)1) << (m_MTBCtrlComponent.CanID - shifter * 64);
            if (shifter != myShifter || mask != myMask)
                return;

            // The payload reuses the matched bank and this component's mask and is sent without
            // waiting for a reply.
            byte[] data = MTBTool.ConvertCan29Data(shifter, (int)(myMask >> 32), (int)myMask);

            //Send message to BIOS
            ((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanPort.SendMessage(CZCANSRVLib.CZCom_MessageType.SendMsg, (short)((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanNodeAddress, CONTROLLER_NODE_ADR, MSG_BIOS, BIOS_CMD, BIOS_CMD_RENEW_LOCK, ((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanProcID, data);
        }

        /// <summary>
        /// On a failed read, status stays 0 and m_Status keeps its old value. On success, the
        /// 32-bit value read at reply offset 1 is returned and cached for Status.
        /// </summary>
        public bool ReadStatus(out Int32 status)
        {
            status = 0;
            object oReturn;
            byte[] requestData = new byte[] { (byte)m_MTBCtrlComponent.CanID };
            if (!((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanPort.SendReadCan29Msg((short)((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanNodeAddress, CONTROLLER_NODE_ADR, MSG_READ, m_CmdNr, DEVICE_CMD_STATUS, requestData, out oReturn, ((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanProcID, 0))
                return false;
            status = MTBTool.ConvertCan29Long((byte[])oReturn, 1);
            m_Status = status;

            return true;
        }

        /// <summary>
        /// Reads the monitoring state by using DEVICE_CMD_MONITORING as a read command. The result
        /// is the single byte at reply offset 1, and m_Status is not touched.
        /// </summary>
        public bool ReadMonitoringStatus(out Int32 status)
        {
            status = 0;
            object oReturn;
            byte[] requestData = new byte[] { (byte)m_MTBCtrlComponent.CanID };
            if (!((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanPort.SendReadCan29Msg((short)((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanNodeAddress, CONTROLLER_NODE_ADR, MSG_READ, m_CmdNr, DEVICE_CMD_MONITORING, requestData, out oReturn, ((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanProcID, 0))
                return false;
            status = ((Byte[])oReturn)[1];
            return true;
        }

        // Reads units and samples. For axis also reads AD deviation values.
        // returns false if changes where noticed, else true
        public bool InitUnits()
        {
            // Only continual components carry AD deviation values and position scales; any other
            // component reports no change.
            if (!(m_MTBCtrlComponent is MTBCtrlContinual))
                return true;

            object oReturn;
            MTBCtrlContinual continual = (MTBCtrlContinual)m_MTBCtrlComponent;

            // Axes use 32-bit native values and other continual components use 16-bit ones, which
            // shifts every later offset in the replies.
            MTBCtrlAxis axis = continual as MTBCtrlAxis;
            bool isAxis = axis != null;

            byte[] requestData = new byte[] { (byte)m_MTBCtrlComponent.CanID };

            //Read AD deviation
            if (!((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanPort.SendReadCan29Msg((short)((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanNodeAddress, CONTROLLER_NODE_ADR, MSG_READ, m_CmdNr, DEVICE_CMD_AD_DEVIATION, requestData, out oReturn, ((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanProcID, 0))
            {
                // A failed read counts as a configuration change. The caller gets false, and the
                // trace records a communication error rather than a value mismatch.
                m_MTBCtrlComponent.ConfigurationHasChanged = true;
                m_MTBCtrlComponent.TraceConfigChanged("Communication error", "", "");
                return false;
            }

            byte[] data = (byte[])oReturn;
            if (isAxis)
            {   //axis mot (data = CanID, IndicatStep, MaxIndicatStep)
                // Axis replies hold two 4-byte values at offsets 1 and 5; other replies hold two
                // 2-byte values at offsets 1 and 3.
                continual.TypADDeviation = MTBTool.ConvertCan29Long(data, 1);
                continual.MaxADDeviation = MTBTool.ConvertCan29Long(data, 5);
            }
            else
            {   //lamp pos (data = CanID, IndicatStep, MaxIndicatStep)
                continual.TypADDeviation = MTBTool.ConvertCan29Short(data, 1);
                continual.MaxADDeviation = MTBTool.ConvertCan29Short(data, 3);
            }

            // Enumerate units:
            if (!((MTBCtrlCan29Device)m_MTBCtrlComponent.Device).SendReadMultipleCan29Msg((short)((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanNodeAddress, CONTROLLER_NODE_ADR, MSG_READ_MULTIPLE, m_CmdNr, DEVICE_CMD_UNITS, requestData, out oReturn, ((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanProcID, 0))
            {
                m_MTBCtrlComponent.ConfigurationHasChanged = true;
                m_MTBCtrlComponent.TraceConfigChanged("Communication error", "", "");
                return false;
            }

            // Each array entry is one unit reply. A single entry is taken to be the native unit
            // alone, so there are no scales to check.
            Object[] oReturnArray = (Object[])oReturn;
            if (oReturnArray.Length == 1)   //"native" only
                return true;

            for (int n = 0; n < oReturnArray.Length; n++)
            {
                data = (byte[])oReturnArray[n];
                // The unit key starts at byte 1 of each reply; the native unit has no scale and is
                // skipped.
                String unitKey = MTBTool.ConvertCan29String(data, 1);
                if (unitKey == NATIVE_UNIT)
                    continue;

                // The samples request carries the CanID and the unit key.
                requestData = MTBTool.ConvertCan29Data((byte)m_MTBCtrlComponent.CanID, unitKey);

                // Enumerate samples
                if (!((MTBCtrlCan29Device)m_MTBCtrlComponent.Device).SendReadMultipleCan29Msg((short)((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanNodeAddress, CONTROLLER_NODE_ADR, MSG_READ_MULTIPLE, m_CmdNr, DEVICE_CMD_SAMPLES, requestData, out oReturn, ((MTBCtrlCanPortDevice)m_MTBCtrlComponent.Device).CanProcID, 0))
                {
                    m_MTBCtrlComponent.ConfigurationHasChanged = true;
                    m_MTBCtrlComponent.TraceConfigChanged("Communication error", "", "");
                    return false;
                }

                Object[] oReturnSamples = (Object[])oReturn;
                // Native and unit values are kept in parallel arrays, with one index per sample.
                Double[] nativeArray = new Double[oReturnSamples.Length];
                Double[] unitArray = new Double[oReturnSamples.Length];
                for (int i = 0; i < oReturnSamples.Length; i++)
                {
                    data = (byte[])oReturnSamples[i];

                    if (isAxis)
                    {   //axis pos (data = Format, Position[], Position InPositionInfo)
                        // Axis samples hold a 4-byte native position at offset 1 and a float unit
                        // value at 5; others hold a 2-byte native value at 1 and a float at 3.
                        // Unit values are rounded to 6 decimals before they are compared or
                        // stored.
                        nativeArray[i] = MTBTool.ConvertCan29Long(data, 1);
                        unitArray[i] = Math.Round(MTBTool.ConvertCan29Float(data, 5), 6);
                    }
                    else
                    {   //lamp pos (data = Format, Position[], Position InUnit)
                        nativeArray[i] = MTBTool.ConvertCan29Short(data, 1);
                        unitArray[i] = Math.Round(MTBTool.ConvertCan29Float(data, 3), 6);
                    }
                }

                // Sorts by native position and reorders unitArray in step with it. Example:
                // natives {200, 0} with units {2.0, 0.0} become {0, 200} and {0.0, 2.0}.
                Array.Sort(nativeArray, unitArray);
                // For a known unit, each sample must come out exactly equal through the existing
                // scale. The first mismatch marks the configuration changed, traces the unit key
                // with the device value and the scale value, and returns false without checking
                // the remaining units.
                if (continual.PositionScales.Contains(unitKey))
                {
                    for (int i = 0; i < nativeArray.Length; i++)
                        if (continual.PositionScales[unitKey].GetScaledValue((int)nativeArray[i]) != unitArray[i])
                        {
                            m_MTBCtrlComponent.ConfigurationHasChanged = true;
                            m_MTBCtrlComponent.TraceConfigChanged("Samples for Unit " + unitKey, unitArray[i].ToString(), continual.PositionScales[unitKey].GetScaledValue((int)nativeArray[i]).ToString());
                            return false;
                        }
                }
                else
                {
                    // For a new unit, exactly two samples give a scale through those two points.
                    // Any other count, including 0 or 1, becomes a table with native values in row
                    // 0 and unit values in row 1.
                    MTBScale scale = new MTBScale(unitKey);
                    if (nativeArray.Length == 2)
                        scale.SetScale((int)nativeArray[0], (int)nativeArray[1], unitArray[0], unitArray[1], false);
                    else
                    {
                        double[,] table = new double[2, oReturnSamples.Length];
                        for (int i = 0; i < nativeArray.Length; i++)
                        {
                            table[0, i] = nativeArray[i];
                            table[1, i] = unitArray[i];
                        }
                        scale.SetScaleTable(table);
                    }
                    continual.PositionScales.Add(unitKey, scale);
                } //read iteration in units
            } //read units loop

            // True means each unit either matched its existing scale or was added as a new one.
            return true;
        }

        /// <summary>
        /// Decodes one status word. Each type test is a separate if, so a component of several
        /// matching types gets every matching update. Bit 5, when alsoSettled is true, marks
        /// settled; bits 18 and 19 are lamp on and 3200K; bits 10 to 16 are axis load/work, limits
        /// and oil stop; bit 31 is focus closed loop; bit 6 is the lock state.
        /// </summary>
        public void ProcessStatus(Int32 status, Boolean alsoSettled)
        {
            if (m_MTBCtrlComponent is MTBCtrlChanger)
            {
                MTBCtrlChanger changer = (MTBCtrlChanger)m_MTBCtrlComponent;
                //SettledEvent.Set is called although not settled (bit 5)
                if (alsoSettled && (((status >> 5) & 1) == 1))
                {
                    // The settled event is set before UpdateSettled reports the current position.
                    changer.SettledEvent.Set();
                    changer.UpdateSettled(changer.Position);
                }
            }
            if (m_MTBCtrlComponent is MTBCtrlContinual)
            {
                MTBCtrlContinual continual = (MTBCtrlContinual)m_MTBCtrlComponent;
                //SettledEvent.Set is called although not settled (bit 5)
                if (alsoSettled && (((status >> 5) & 1) == 1))
                {
                    continual.SettledEvent.Set();
                    continual.UpdateSettled(continual.Position);
                }
            }
            if (m_MTBCtrlComponent is MTBCtrlLamp)
            {
                MTBCtrlLamp lamp = (MTBCtrlLamp)m_MTBCtrlComponent;
                bool isOn;
                //LampSetting On/Off/Stand By
                isOn = (((status >> 18) & 1) == 1);
                // Lamp events are raised for every status word, even without a change, and before
                // the matching property is updated.
                lamp.OnOnOffChanged(isOn ? MTBOnOff.On : MTBOnOff.Off);
                lamp.OnOff = isOn ? MTBOnOff.On : MTBOnOff.Off;
                //LampSetting W_3200K
                isOn = (((status >> 19) & 1) == 1);
                lamp.On3200KChanged(isOn ? MTBOnOff.On : MTBOnOff.Off);
                lamp._3200K = isOn ? MTBOnOff.On : MTBOnOff.Off;
            }
            if (m_MTBCtrlComponent is MTBCtrlAxis)
            {
                MTBCtrlAxisCan29Stands axis = (MTBCtrlAxisCan29Stands)m_MTBCtrlComponent;
                // The positive limit bit 13 takes priority over the negative bit 12. The limit
                // event fires only on a change: entering a limit reports true with the new limit,
                // and leaving reports false with the previous one.
                if (((status >> 13) & 1) == 1)
                {
                    if (axis.IsOnSWLimit != MTBLimits.SWPosLimit)
                        axis.OnSWLimitReached(true, MTBLimits.SWPosLimit);
                    axis.IsOnSWLimit = MTBLimits.SWPosLimit;
                }
                else if (((status >> 12) & 1) == 1)
                {
                    if (axis.IsOnSWLimit != MTBLimits.SWNegLimit)
                        axis.OnSWLimitReached(true, MTBLimits.SWNegLimit);
                    axis.IsOnSWLimit = MTBLimits.SWNegLimit;
                }
                else
                {   //no Limit active
                    if (axis.IsOnSWLimit != MTBLimits.NoLimit)
                        axis.OnSWLimitReached(false, axis.IsOnSWLimit);
                    axis.IsOnSWLimit = MTBLimits.NoLimit;
                }

                // The load bit 11 takes priority over the work bit 10. Unlike the limits,
                // OnLoadWorkChanged is raised for every status word, even when nothing changed.
                if (((status >> 11) & 1) == 1)
                {
                    axis.OnLoadWorkChanged(MTBLoadWorkPosition.userAXIS_LOAD);
                    axis.LoadWorkType = MTBLoadWorkPosition.userAXIS_LOAD;
                }
                else if (((status >> 10) & 1) == 1)
                {
                    axis.OnLoadWorkChanged(MTBLoadWorkPosition.userAXIS_WORK);
                    axis.LoadWorkType = MTBLoadWorkPosition.userAXIS_WORK;
                }
                else
                {   //no LoadWork active
                    axis.OnLoadWorkChanged(MTBLoadWorkPosition.NoLoadWork);
                    axis.LoadWorkType = MTBLoadWorkPosition.NoLoadWork;
                }

                // Hardware limits follow the software-limit pattern, with the positive bit 15
                // taking priority over the negative bit 14.
                if (((status >> 15) & 1) == 1)
                {
                    if (axis.IsOnHWLimit != MTBLimits.HWPosLimit)
                        axis.OnHWLimitReached(true, MTBLimits.HWPosLimit);
                    axis.IsOnHWLimit = MTBLimits.HWPosLimit;
                }
                else if (((status >> 14) & 1) == 1)
                {
                    if (axis.IsOnHWLimit != MTBLimits.HWNegLimit)
                        axis.OnHWLimitReached(true, MTBLimits.HWNegLimit);
                    axis.IsOnHWLimit = MTBLimits.HWNegLimit;
                }
                else
                {   //no Limit active
                    if (axis.IsOnHWLimit != MTBLimits.NoLimit)
                        axis.OnHWLimitReached(false, axis.IsOnHWLimit);
                    axis.IsOnHWLimit = MTBLimits.NoLimit;
                }

                axis.SetOilStopActive(((status >> 16) & 1) == 1);

                if (m_MTBCtrlComponent is MTBCtrlFocusCan29Stands)
                {
                    // Bit 31 is the sign bit; the arithmetic shift gives -1 for a negative status,
                    // and & 1 still turns that into 1.
                    axis.ClosedLoop = (((status >> 31) & 1) == 1) ? MTBOnOff.On : MTBOnOff.Off;
                }
            }

            //Locking
            if (!m_LockingChanging)
            {
                // Bit 6 set while unlocked makes MainCtrl the owner; bit 6 clear while locked
                // releases the lock through MainCtrl, which Unlock accepts whoever the owner is.
                // No BIOS message is sent for MainCtrl.
                if (((status >> 6) & 1) == 1)
                {   //locking is set
                    if (!m_MTBCtrlComponent.IsLocked)
                        Lock(MAIN_CTRL_CLIENT_ID);
                }
                else if (m_MTBCtrlComponent.IsLocked)
                    Unlock(MAIN_CTRL_CLIENT_ID);
            }
        }

        /// <summary>
        /// Turns a controller error code into a component error. The position-aborted and no-init
        /// codes use their own resource texts formatted with data; any other code is written as two
        /// hex digits, such as 0x2A as "2A", into the generic CAN29 text. Any exception is
        /// swallowed, so this call never throws to its caller.
        /// </summary>
        public void OnCan29Error(byte errorCode, Object data)
        {
            try
            {
                string msg;
                MTBExceptionCode errCode;
                switch (errorCode)
                {
                    case ERROR_POS_ABORTED:
                        msg = String.Format(MTBResource.Instance.GetResString("errPositioningCommandAborted"), data);
                        errCode = MTBExceptionCode.ErrAxis;
                        break;
                    case ERROR_NO_INIT_CMD:
                        msg = String.Format(MTBResource.Instance.GetResString("errCommandNotAllowed"), data);
                        errCode = MTBExceptionCode.ErrNoInitializedCmd;
                        break;
                    default:
                        msg = String.Format(MTBResource.Instance.GetResString("errCan29"), errorCode.ToString("X2"));
                        errCode = MTBExceptionCode.ErrCan29Device;
                        break;
                }

                this.m_MTBCtrlComponent.OnMTBError(errCode, msg);
            }
            catch
            {	//OnError must not fail
            }
        }
    }
}
