using System;
using System.Xml;
using System.Reflection;
using log4net;
using ZENLELIO.MTB.Api;
using CZCANSRVLib;
using ZENLELIO.MTB.CzCanSrv;

namespace ZENLELIO.MTB.MicControl
{

    ///<summary>
    /// Class of Zoom lens for Can29 bus
    ///</summary>
    public class MTBCtrlServoCan29Stands : MTBCtrlCan29Servo
    {
        private MTBCtrlComponentCan29Stands m_BaseCan29StandsComponent;


        ///<summary>
        /// Constructor
        ///</summary>
        ///<param name="device">device this component is connected with</param>
        public MTBCtrlServoCan29Stands(MTBCtrlDevice device) : base(device)
        {
            // The helper gets status messages and handles lock, status and error processing for
            // this servo; many calls below go through it.
            m_BaseCan29StandsComponent = new MTBCtrlComponentCan29Stands(this, MTBCanInterface.ClsSDO_StatusMessage);
        }  // MTBCtrlServoCan29Stands()


        #region public Methods

        ///<summary>
        /// This method is called if the position was changed
        ///</summary>
        private void OnCompleted()
        {
            // While this component's ID is still requested for a client, a completion for it is
            // ignored, so the busy state and the settled event stay unchanged.
            if (((MTBCtrlCanPortDevice)m_Device).CanProcIDs.RequestedForClient(m_ID)) return;
            m_Device.UpdateComponentIsBusy(m_ID, BusyState.Idle);

            // Signalled last, so a waiter sees Idle once it wakes.
            m_SettledEvent.Set();
        } // OnCompleted



        ///<summary>
        /// This method is called by the MTBCanPort if a message is recieved
        ///</summary>
        ///<param name="msgType">type of the recieved message</param>
        ///<param name="destAddr">destination address of the recieved message</param>
        ///<param name="sourceAddr">source address of the recieved message</param>
        ///<param name="cmdClass">command class of the recieved message</param>
        ///<param name="cmdNr">command number of the recieved message</param>
        ///<param name="cmdSubNr">sub command of the recieved message</param>
        ///<param name="PID">process id of the recieved message</param>
        ///<param name="message">the data of the  recieved message</param>
        protected override void AnalyseMessage(CZCom_MessageType msgType, Int16 destAddr, Int16 sourceAddr, Int16 cmdClass, Int16 cmdNr, Int16 cmdSubNr, Int16 PID, Object message)
        {
            byte[] data = null;
            // DBNull arrives when the frame has no data; casting it to byte[] would throw.
            if (message != DBNull.Value)
            {
                data = (byte[])message;
            }

            // An empty or missing payload carries no servo ID in byte 0, so nothing further can be
            // checked.
            if (data == null || data.Length == 0) return;

            // Drop any frame not addressed to this servo or to one of the two simple-servo groups,
            // not an answer, not from this device's node, or not a status or stand-control
            // command. Group-addressed frames are handled too, so several servos may react to one
            // frame.
            if ((data[0] != m_CanID && data[0] != MTBCanInterface.CanSimpleServoGroup1 && data[0] != MTBCanInterface.CanSimpleServoGroup2) ||
                 msgType != CZCom_MessageType.CZCom_MsgType_Answer || sourceAddr != ((MTBCtrlCanPortDevice)m_Device).CanNodeAddress ||
                (cmdNr != MTBCanInterface.ClsSDO_StatusMessage && cmdNr != MTBCanInterface.ClsSDO_StandControl)) return;

            switch (cmdClass)
            {
                case MTBCanInterface.CmdClassDefault:            // Status Default
                    switch (cmdSubNr)
                    {
                        case MTBCanInterface.CmdGetHomeState:
                            if (cmdNr == MTBCanInterface.ClsSDO_StandControl)
                            {

                                // On the stand-control channel this sub-command carries lock data:
                                // byte 0 is the ID, then two 32-bit values starting at offsets 1
                                // and 5, so the payload needs at least 9 bytes.
                                m_BaseCan29StandsComponent.RenewLock(data[0],
                                                                    MTBTool.ConvertCan29Long(data, 1),
                                                                    MTBTool.ConvertCan29Long(data, 5));
                            }
                            else if (cmdNr == MTBCanInterface.ClsSDO_StatusMessage)
                            {
                                // On the status channel the same sub-command only adds Moving to
                                // the busy flags already set, so flags such as Homing stay set.
                                m_Device.UpdateComponentIsBusy(m_ID, m_IsBusy | BusyState.Moving);
                            }
                            break;

                        case MTBCanInterface.CmdActPosition:
                            UpdatePosition(MTBTool.ConvertCan29Short(data, 1));
                            break;

                        case MTBCanInterface.CmdActSettled:
                            UpdateSettled(MTBTool.ConvertCan29Short(data, 1));
                            // While homing, a settled report must not clear the busy state; only
                            // the settled value is taken.
                            if ((m_IsBusy & BusyState.Homing) == BusyState.Homing) return;

                            m_Device.UpdateComponentIsBusy(m_ID, BusyState.Idle);
                            break;
                        case MTBCanInterface.CmdActStatus:
                            m_BaseCan29StandsComponent.ProcessStatus(MTBTool.ConvertCan29Long(data, 1), false);
                            break;
                    }
                    break;
                   
                case MTBCanInterface.CmdClassDefaultReply:
                    switch (cmdSubNr)
                    {
                        case MTBCanInterface.CmdReply:
                        case MTBCanInterface.CmdReturn:
                            // Byte 4 holds an error code when the reply has at least 5 bytes; zero
                            // means no error. The tag is read before the process ID is released
                            // below.
                            if (data.Length >=5 && data[4] != 0)
                            {
                                // check for error
                                m_BaseCan29StandsComponent.OnCan29Error(data[4], ((MTBCtrlCanPortDevice)m_Device).CanProcIDs.GetTag(PID));
                            }
                            ((MTBCtrlCanPortDevice)m_Device).CanProcIDs.ReleaseID(PID);
                            // The ID is released before OnCompleted runs, so RequestedForClient
                            // there no longer finds it and the component goes idle.
                            OnCompleted();
                            break;
                        case MTBCanInterface.CmdReturnMVPos:
                        case MTBCanInterface.CmdReturnMVSpeed:
                            // A nonzero upper nibble in byte 3 ends the move right away: the
                            // component goes idle and the settled event is signalled. Otherwise
                            // settling is left to the base class. Payloads of 3 bytes or less take
                            // the base path.
                            if (data.Length > 3 && (data[3] & 0xF0) > 0)
                            {
                                m_Device.UpdateComponentIsBusy(m_ID, BusyState.Idle);
                                m_SettledEvent.Set();
                            }
                            else
                            {
                                base.OnMoveSpeedSettled();
                            }
                            break;
                    }
                    break;                                

            }
        } // AnalyseMessage



        ///<summary>
        /// Reads the XML configuration of the component 
        ///</summary>
        ///<params name="node">XML node to be read</params>
        ///<params name="toCompare">optional data to search for in XML document</params>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            log.Debug("InitFromXML");

            base.InitFromXML(node, toCompare);
            try
            {
                 // Position limits and AD deviations are narrowed to Int16 for the simulator, so
                 // values outside -32768..32767 wrap.
                 base.InitSimulationComponent(
                            node,
                            m_Device.SimulationDevice,
                            m_CanID.ToString(),
                            ((int)m_Motorization).ToString(),
                            (short)m_MinPositionADValue,
                            (short)m_MaxPositionADValue,
                            (short)m_TypADDeviation,
                            (short)m_MaxADDeviation );
               
                
            }
            catch (Exception ex)
            {
                // Any failure in the simulation setup is reported as a configuration error that
                // names this component.
                throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"),
                                        MTBExceptionCode.ComponentConfigurationError,
                                        ex, "ServoCan29Stands \"" + Name + "\"");
            }
        }  // InitFromXML


        ///<summary>
        /// This method verifies if the component is configured identically to the hardware implementation
        ///</summary>
        ///<returns>true if configuration and implementation are the same, false otherwise</returns>
        public override bool InitFromHardware()
        {
            // Steps run in order and each one needs the one before to succeed: max position,
            // monitoring state, status, motorization check, then units.
            if (!base.InitFromHardware()) return false;

            int newVal = 0;
            object response = null;
            byte[] data = new byte[]{(byte)m_CanID};

            try
            {
                bool bOK = ((MTBCtrlCanPortDevice)m_Device).CanPort.SendReadCan29Msg( (Int16)((MTBCtrlCanPortDevice)m_Device).CanNodeAddress,
                                                                                               MTBCanInterface.CanMainCtrlGroup,
                                                                                               24,
                                                                                               MTBCanInterface.ClsSDO_StatusMessage,
                                                                                               MTBCanInterface.CmdMaxPosition, 
                                                                                               data, 
                                                                                               out response,
                                                                                               ((MTBCtrlCanPortDevice)m_Device).CanProcID, 0);
                // max. Position
                if (bOK)
                {
                    // The hardware max position replaces the configured one, and every scale is
                    // rescaled to it, so later range checks use the hardware value.
                    newVal = MTBTool.ConvertCan29Short((byte[])response, 1);

                    if (newVal != m_MaxPositionADValue)
                    {
                        TraceConfigChanged("MaxPosition", newVal.ToString(), m_MaxPositionADValue.ToString());
                        m_MaxPositionADValue = newVal;
                        foreach (System.Collections.DictionaryEntry de in m_PositionScales)
                        {
                            ((MTBScale)de.Value).ChangeMaxADValue(newVal);
                        }
                    }

                    bOK = m_BaseCan29StandsComponent.ReadMonitoringStatus(out newVal);
                }

                //  Status
                if (bOK)
                {
                    // A monitoring state of 1 means the controller is already monitoring, so
                    // monitoring is restarted here and the status it reads is reused. Otherwise
                    // the status is read directly.
                    if (newVal == 1)
                    {
                        StartMonitoring("MainCtrl");
                        newVal = m_BaseCan29StandsComponent.Status;
                    }
                    else
                    {
                        bOK = m_BaseCan29StandsComponent.ReadStatus(out newVal);
                    }
                }


                if (bOK)
                {
                    int motorization = 0;
                    // Motorization
                    if ((motorization = ((newVal >> 2) & 0x03)) != (int)m_Motorization)
                    {
                        ConfigurationHasChanged = true;
                        TraceConfigChanged("Motorization", motorization.ToString(), m_Motorization.ToString());
                        return false;
                    }

                    m_BaseCan29StandsComponent.ProcessStatus(newVal, false);
                    bOK = m_BaseCan29StandsComponent.InitUnits();
                }

                // Every read failure ends here and is reported as a configuration change.
                if (!bOK)
                {
                    ConfigurationHasChanged = true;
                    TraceConfigChanged("Communication error", "", "");
                    return false;
                }
             }
            catch (Exception ex)
            {
                // Marked changed before rethrowing, so callers treat the component as not matching
                // the hardware.
                ConfigurationHasChanged = true;
                throw new MTBException(MTBResource.Instance.GetResString("errInitFromHW"), MTBExceptionCode.MTBMethodFailed, ex);
            }

            return true;
        } // InitFromHardware


        ///<summary>
        /// Synchronous or asynchronous moving the component to a new position
        ///</summary>
        ///<params name="position">position new position</params>
        ///<params name="mode">synchronous or asynchronous movement</params>
        ///<params name="timeout">timeout (in milliseconds) for synchronous movement</params>
        ///<returns>true if movement was successful, false otherwise</returns>
        public override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            if (!base.SetPositionCmd(position, mode, timeout)) return false;
            // Targets outside the current AD limits are rejected without sending, after base
            // checks have passed.
            if (position < m_MinPositionADValue || position > m_MaxPositionADValue) return false;

            m_TargetPosition = position;
            OnTargetPositionChanged(position);

            // The process ID lives for the sync timeout, or the given timeout when positive, plus
            // 100 ms margin. If it times out, OnCompleted runs, so a lost reply still clears busy.
            Int16 pID = ((MTBCtrlCanPortDevice)m_Device).CanProcIDs.RequestID(((timeout > 0) ? timeout : m_SyncTimeout) + 100, new ProcessIDTimeoutFunc(OnCompleted), m_ID, position);
            byte[] data = MTBTool.ConvertCan29Data(new object[] { (byte)m_CanID, (Int16)position });

            if (!((MTBCtrlCanPortDevice)m_Device).CanPort.SendMessage( CZCom_MessageType.CZCom_MsgType_Answer,
                                                                                (Int16)((MTBCtrlCanPortDevice)m_Device).CanNodeAddress,
                                                                                MTBCanInterface.CanMainCtrlGroup,
                                                                                MTBCanInterface.CanToSimpleServoGroup,
                                                                                MTBCanInterface.ClsSDO_StatusMessage,
                                                                                m_IsLocked ? MTBCanInterface.CmdSet_LockedTarget : MTBCanInterface.CmdSet_TargetPosition1, //Rep or Exec
                                                                                pID, data))
            {
                ((MTBCtrlCanPortDevice)m_Device).CanProcIDs.ReleaseID(pID);
                // The ID is released when sending fails, because no reply will ever come to free
                // it.
                return false;
            }

            if (!DoSynchronous(mode, timeout)) return false;

            return true;
        }  // SetPositionCmd

        
        ///<summary>
        /// Read the position from the hardware
        ///</summary>
        ///<returns>position the value read from the hardware</returns>
        public override int ReadPosition()
        {
            // A PC-motorized servo has no hardware position to read, so the cached value is
            // returned.
            if (m_Motorization == MTBMotorization.PCMotorized) return m_Position;

            object response;

            byte[] data = new byte[] { (byte)m_CanID };

            if (!((MTBCtrlCanPortDevice)m_Device).CanPort.SendReadCan29Msg((Int16)((MTBCtrlCanPortDevice)m_Device).CanNodeAddress,
                                                                               MTBCanInterface.CanMainCtrlGroup,
                                                                               24,
                                                                               MTBCanInterface.ClsSDO_StatusMessage,
                                                                               MTBCanInterface.CmdReqPosition,
                                                                               data, out response,
                                                                               ((MTBCtrlCanPortDevice)m_Device).CanProcID, 0)) return -1;

            // -1 means the read failed. Callers such as StartMonitoring pass it on as the position
            // without checking it.
            return MTBTool.ConvertCan29Short((byte[])response, 1);
        } // ReadPosition


        /// <summary>
        /// Positive or zero speed sets the target to the max limit and negative speed to the min.
        /// Zero speed (stop) keeps the busy flags unchanged and is sent to the no-completion group.
        /// </summary>
        private bool MoveCmd(int speed, bool withCompletion)
        {
            if (!base.MoveCmd(speed)) return false;

            m_TargetPosition = (speed >= 0) ? m_MaxPositionADValue : m_MinPositionADValue;

            m_Speed = speed;
            // Only nonzero speeds mark Moving; a stop leaves clearing it to the reply handling.
            if (speed != 0) m_Device.UpdateComponentIsBusy(m_ID, m_IsBusy | BusyState.Moving);
                        
            byte[] data = MTBTool.ConvertCan29Data(new object[] { (byte)m_CanID, (Int16)speed });

            return ((MTBCtrlCanPortDevice)m_Device).CanPort.SendMessage(CZCom_MessageType.CZCom_MsgType_Answer,
                                                                                (Int16)((MTBCtrlCanPortDevice)m_Device).CanNodeAddress,
                                                                                MTBCanInterface.CanMainCtrlGroup,
                                                                                withCompletion ? MTBCanInterface.CanToSimpleServoGroup : MTBCanInterface.CanToSimpleServoGroupNC,
                                                                                MTBCanInterface.ClsSDO_StatusMessage,
                                                                                m_IsLocked ? MTBCanInterface.CmdSet_LockedSpeed : MTBCanInterface.CmdSet_Speed,
                                                                                ((MTBCtrlCanPortDevice)m_Device).CanProcID, data);
        } // MoveCmd


        ///<summary>
        /// Literally runs the component non-stop
        ///</summary>
        ///<params name="speed">speed the abstract value to define the direction and speed</params>
        ///<returns>true if moving was successful, false otherwise</returns>
        public override bool MoveCmd(int speed)
        {
            return MoveCmd(speed, true);
        } // MoveCmd


        ///<summary>
        /// Stops the movement of a component
        ///</summary>
        ///<returns>true if stop operation was successful, false otherwise</returns>
        public override bool StopCmd()
        {
            // A stop is speed 0 sent without completion, so no completion reply is expected for
            // it.
            return MoveCmd(0, false);
        } // StopCmd






        #region public Monitoring - Methods


        ///<summary>
        /// Enable the microcontroller to observe certain properties at the component
        ///</summary>
        ///<param name="clientID">clientID client that wants to monitor</param>
        ///<returns>true if the operation was successful, false othewise</returns>
        public override bool StartMonitoring(String clientID)
        {
            if (!base.StartMonitoring(clientID)) return false;

            // The position is refreshed before the status so both are current once monitoring
            // starts. Passing true marks this as a monitoring start.
            UpdatePosition(ReadPosition());

            int status = 0;
            if (!m_BaseCan29StandsComponent.ReadStatus(out status)) return false;
            m_BaseCan29StandsComponent.ProcessStatus(status, true);

            return true;
        }   // StartMonitoring



        ///<summary>
        /// Synchronizes an less precise component with a scannertable
        ///</summary>
        ///<param name="clientID">clientID client that wants to monitor</param>
        ///<returns>true if the operation was successful, false othewise</returns>
        public override bool Lock(String clientID)
        {
            return m_BaseCan29StandsComponent.Lock(clientID);
        }  // Lock


        ///<summary>
        /// Unlocks the component
        ///</summary>
        ///<param name="clientID">clientID client that wants to monitor</param>
        ///<returns>true if the operation was successful, false othewise</returns>
        public override bool Unlock(String clientID)
        {
           return m_BaseCan29StandsComponent.Unlock(clientID);
        }
        #endregion



        #endregion

        #region private Data
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

    } // end of class MTBCtrlServoCan29Stands
} // end of namespace
