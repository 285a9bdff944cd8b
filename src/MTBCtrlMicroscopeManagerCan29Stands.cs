/*
 * Adapts the base CAN29 microscope manager to one family of stands. Each feature switch (parfocal
 * and parcentral correction, load/work coupling, objective correction focus correction, dazzle
 * protection, contrast manager, light manager, key labels) is mapped to a descriptor entry that
 * the device reads or writes. Incoming CAN answers are turned into change events that also refresh
 * the cached fields. Initialization runs InitFromXML, then Init to find the stage axes, then
 * InitFromHardware, which starts monitoring, reads the key labels and probes the laser safety
 * node, and finally FinishInitialization, which pushes the correction offsets to the axes. When
 * safety is present, a one-second timer polls its status until Dispose.
 */
#region using

using System;
using System.Collections;
using System.Threading;
using System.Reflection;
using System.Xml;

using log4net;

using CZCANSRVLib;
using ZENLELIO.MTB.Api;
using System.Diagnostics.CodeAnalysis;

#endregion // using

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Code-analysis warnings about class coupling and complexity are suppressed for the whole
    /// class, which touches many device, stage, changer and message types.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
    public class MTBCtrlMicroscopeManagerCan29Stands : MTBCtrlCan29MicroscopeManager
    {

        #region members

        /// <summary>
        /// Defaults to MTBClassic. InitFromXML replaces it from the configuration node whose
        /// Version attribute is '00.807'. InitFromHardware copies it into m_LightManagerModes only
        /// when the stand's application version is above 0.8069 and below 2.0.
        /// </summary>
        protected MTBLightManagerModes m_LightManagerModes807 = MTBLightManagerModes.MTBClassic;

        /// <summary>
        /// Each descriptor and entry field starts from its constant. Outgoing reads and writes use
        /// the fields, but AnalyseMessage matches incoming answers against the constants after
        /// MainToMTBDescriptor. If a field is changed, that mapping must be kept consistent with it
        /// or answers for the entry are ignored.
        /// </summary>
        protected short m_FocusDescriptorID = MTB_FOCUSDESCRIPTORID;
        protected const short MTB_FOCUSDESCRIPTORID = 0x1100;
        protected short m_LightmanagerDescriptorID = MTB_LIGHTMANAGERDESCRIPTORID;
        protected const short MTB_LIGHTMANAGERDESCRIPTORID = 0x1200;
        protected byte m_ParfocalCorrectionEntryNr = MTB_PARFOCALCORRECTIONENTRYNR;
        protected const byte MTB_PARFOCALCORRECTIONENTRYNR = 0x40;
        protected byte m_DazzleProtectionEntryNr = MTB_DAZZLEPROTECTIONENTRYNR;
        protected const byte MTB_DAZZLEPROTECTIONENTRYNR = 0x11;
        protected byte m_ContrastManagerEntryNr = MTB_CONTRASTMANAGERENTRYNR;
        protected const byte MTB_CONTRASTMANAGERENTRYNR = 0x12;
        protected byte m_ContrastManagerEventsEntryNr = MTB_CONTRASTMANAGEREVENTSENTRYNR;
        protected const byte MTB_CONTRASTMANAGEREVENTSENTRYNR = 0x13;
        protected byte m_LightManagerEntryNr = MTB_LIGHTMANAGERENTRYNR;
        protected const byte MTB_LIGHTMANAGERENTRYNR = 0x20;
        protected byte m_LightManagerFix3200KEntryNr = MTB_LIGHTMANAGERFIX3200KENTRYNR;
        protected const byte MTB_LIGHTMANAGERFIX3200KENTRYNR = 0x21;
        protected byte m_LoadWorkCouplingEntryNr = MTB_LOADWORKCOUPLINGENTRYNR;
        protected const byte MTB_LOADWORKCOUPLINGENTRYNR = 0x31;
        protected byte m_ParcentralCorrectionEntryNr = MTB_PARCENTRALCORRECTIONENTRYNR;
        protected const byte MTB_PARCENTRALCORRECTIONENTRYNR = 0x90;
        protected byte m_ParcentralSilentModeEntryNr = MTB_PARCENTRALSILENTMODEENTRYNR;
        protected const byte MTB_PARCENTRALSILENTMODEENTRYNR = 0x8F;
        protected byte m_ObjectiveCorrFocusCorrectionEntryNr = MTB_OBJECTIVECORRFOCUSCORRECTIONENTRYNR;
        protected const byte MTB_OBJECTIVECORRFOCUSCORRECTIONENTRYNR = 0x34;
        /// <summary>
        /// While false, the objective correction focus correction setter and getter never touch the
        /// hardware and keep the state only in m_ObjectiveCorrFocusCorrectionOnOff.
        /// </summary>
        protected bool m_HasObjectiveCorrFocusCorrectionEntry = false;

        /// <summary>
        /// Key functions use entries 0x10 to 0x19 of this descriptor, one per key index 0 to 9.
        /// </summary>
        protected const short MTB_KEYFUNCTIONSDESCRIPTORID = 0x1320;

        /// <summary>
        /// InitializeSafety passes this address as the parameter of a node-state query to the stand
        /// node, and then uses it as the destination of the safety version, mode and status reads.
        /// </summary>
        private const short SAFETY_NODE_ADDRESS = 0x2D;
        private const short NODE_STATE_SUBCOMMAND = 0xFE;
        /// <summary>
        /// Used only as the command class of the contrast-method set message in
        /// SetContrastManagerContrastMethodCmd.
        /// </summary>
        private const short SET_COMMAND_CLASS = 0x19;
        /// <summary>
        /// AnalyseMessage processes only answers carrying this command class; other classes skip
        /// straight to the helper forwarding.
        /// </summary>
        private const short ANSWER_COMMAND_CLASS = 0x07;
        /// <summary>
        /// Sub-command under which descriptor value answers arrive; they carry a descriptor, an
        /// entry, a parameter type and a value.
        /// </summary>
        private const short DESCRIPTOR_SUBCOMMAND = 0x05;
        /// <summary>
        /// AnalyseMessage lets through messages from the stand node only when their command number
        /// is this value or ControlDescriptor.
        /// </summary>
        private const short FORWARDED_COMMAND = 0x15;

        /// <summary>
        /// Zero means not read. ReadLaserSafety reports MTB_SAFETY_DEACTIVATED while either of
        /// these two fields is zero, so a stand without the safety node never reports an interlock
        /// state.
        /// </summary>
        protected byte m_SafetyVersion = 0;
        protected byte m_SafetyMode = 0;
        /// <summary>
        /// Created only at the end of a fully successful InitializeSafety, and disposed in Dispose.
        /// </summary>
        protected Timer m_SafetyTimer;

        /// <summary>
        /// Set in Init only when the configured stage has both axes of this axis type. While null,
        /// parcentral correction is switched off in FinishInitialization and correction-position
        /// answers are not applied.
        /// </summary>
        protected MTBCtrlStageAxisCan29Stands m_XAxis;
        protected MTBCtrlStageAxisCan29Stands m_YAxis;
        /// <summary>
        /// Last correction offsets read from the stand in FinishInitialization or received in
        /// AnalyseMessage; each is also handed to its stage axis.
        /// </summary>
        protected int m_XAxisCorrectionOffset = 0;
        protected int m_YAxisCorrectionOffset = 0;

        #endregion // members

        #region constructor

        /// <summary>
        /// Parfocal correction, dazzle protection and light manager temporary on/off are flagged as
        /// available for every such stand, and three contrast manager modes are offered;
        /// ReadContrastManagerModes returns the same set.
        /// </summary>
        public MTBCtrlMicroscopeManagerCan29Stands(MTBCtrlDevice device)
            : base(device)
        {
            m_HasParfocalCorrection = true;
            m_HasDazzleProtection = true;
            m_HasLightManagerTemporaryOnOff = true;
            m_ContrastManagerModes = MTBContrastManagerModes.MTBManual | MTBContrastManagerModes.MTBAutoLiveOnly | MTBContrastManagerModes.MTBAuto;
        }

        #endregion // constructor
        #region methods

        /// <summary>
        /// Hook applied in AnalyseMessage to translate a descriptor/entry pair from an answer into
        /// the pair matched by the case labels. Here the pair passes through unchanged.
        /// </summary>
        protected virtual void MainToMTBDescriptor(short mainDescriptor, byte mainEntry, out short mtbDescriptor, out byte mtbEntry)
        {
            mtbDescriptor = mainDescriptor;
            mtbEntry = mainEntry;
        }

        /// <summary>
        /// Read version of main laser safety system and its operation mode.
        /// </summary>
        protected void InitializeSafety()
        {
            // Each step returns early on failure and leaves the fields read so far. If the version
            // read succeeds but the mode read fails, the version stays set while the mode stays 0;
            // ReadLaserSafety then still reports deactivated, and no timer is started.
            object readValue = null;
            bool success;
            byte[] parameters;

            // is the eSIOB safety node available
            parameters = new byte[] { (byte)SAFETY_NODE_ADDRESS };
            // The stand's own node is asked for the state of the safety node, whose address is
            // sent as the single parameter.
            success = ((MTBCtrlCanPortDevice)m_Device).CanPort.SendReadCan29Msg((Int16)((MTBCtrlCanPortDevice)m_Device).CanNodeAddress,
                (Int16)MTBMessageCommandClass.SystemClass, (Int16)MTBMessageCommandClass.ControlClass,
                (Int16)MTBMessageCanCommands.ControlDescriptor, NODE_STATE_SUBCOMMAND,
                parameters, out readValue, ((MTBCtrlCanPortDevice)m_Device).CanProcID);
            if (!success)
            {
                return;
            }
            // Byte 1 of the answer is the node state. A value of 0 or 1 ends initialization here
            // with version and mode left at 0.
            if (((byte[])readValue)[1] <= 1)
                return;

            // eSIOB safety version
            parameters = new byte[1];
            // From here on the messages go directly to the safety node address rather than to the
            // stand node.
            success = ((MTBCtrlCanPortDevice)m_Device).CanPort.SendReadCan29Msg(SAFETY_NODE_ADDRESS,
                (Int16)MTBMessageCommandClass.SystemClass, (Int16)MTBMessageCommandClass.ControlClass,
                (Int16)MTBMessageCanCommands.ControlCentralSafety, (Int16)MTBMessageDescriptors.CentralSafety_Version,
                parameters, out readValue, ((MTBCtrlCanPortDevice)m_Device).CanProcID);
            if (!success)
            {
                return;
            }
            // Only byte 1 of the answer is used as the version; ReadLaserSafety switches on it,
            // for example 202 or 204.
            m_SafetyVersion = ((byte[])readValue)[1];

            // eSIOB safety mode
            parameters = new byte[1];
            success = ((MTBCtrlCanPortDevice)m_Device).CanPort.SendReadCan29Msg(SAFETY_NODE_ADDRESS,
                (Int16)MTBMessageCommandClass.SystemClass, (Int16)MTBMessageCommandClass.ControlClass,
                (Int16)MTBMessageCanCommands.ControlCentralSafety, (Int16)MTBMessageDescriptors.CentralSafety_Mode,
                parameters, out readValue, ((MTBCtrlCanPortDevice)m_Device).CanProcID);
            if (!success)
            {
                return;
            }
            // Only when this third read also succeeds is the poll timer created. It has a due time
            // of 0 and a period of 1000 ms, so the first status read happens at once. Callbacks of
            // a System.Threading.Timer run on thread-pool threads.
            m_SafetyMode = ((byte[])readValue)[1];

            // initialize poll timer
            m_SafetyTimer = new Timer(new TimerCallback(this.OnSafetyTimer), null, 0, 1000);
        }

        /// <summary>
        /// Polls the safety status once per timer tick. Every reading is passed to
        /// OnMTBLaserSafetyChanged before m_LaserSafety is overwritten, so the cached field still
        /// holds the previous reading while the event runs.
        /// </summary>
        private void OnSafetyTimer(Object stateData)
        {
            MTBLaserSafety laserSafety = ReadLaserSafety();
            OnMTBLaserSafetyChanged(laserSafety);
            m_LaserSafety = laserSafety;
        }

        /// <summary>
        /// Sends the axis number as the single parameter and decodes a CAN29 long starting at byte
        /// 1 of the answer; byte 0 carries the axis, as in the correction-position answer in
        /// AnalyseMessage. A failed read returns 0, which cannot be told apart from a real zero
        /// offset.
        /// </summary>
        protected int ReadCorrectionOffset(byte axis)
        {
            object readObject;
            if (!base.SendReadMessage((Int16)MTBMessageCommandClass.ExecutiveClass,
                (Int16)(MTBMessageCanCommands.ReadExecutiveParfocalValue),
                (Int16)(MTBMessageDescriptors.Executive_CorrectionPosition),
                new byte[] { axis }, out readObject))
            {
                return 0;
            }
            return MTBTool.ConvertCan29Long((byte[])readObject, 1);
        }

        #endregion // methods
        #region initialization

        /// <summary>
        /// The base configuration is read first. The optional LightManagerModes node for version
        /// '00.807' is then parsed, and any exception on the way is wrapped as an MTBException with
        /// code XMLError. Finally the value is compared with a previously loaded instance to flag a
        /// configuration change.
        /// </summary>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            if (log.IsDebugEnabled)
            {
                log.Debug("InitFromXML");
            }

            base.InitFromXML(node, toCompare);

            try
            {
                XmlNode xmlNode;
                string evaluationString;

                // The XPath selects a child LightManagerModes element whose Version attribute
                // equals '00.807'. When the node is absent, the MTBClassic default stays.
                xmlNode = node.SelectSingleNode("LightManagerModes [@Version='00.807']");
                if (xmlNode != null)
                {
                    evaluationString = xmlNode.InnerXml;
                    // Trailing spaces and commas are trimmed before parsing. For example,
                    // "MTBClassic, " becomes "MTBClassic". Enum.Parse is case-insensitive and also
                    // accepts comma-separated flag names.
                    evaluationString = evaluationString.TrimEnd(' ', ',');
                    m_LightManagerModes807 = (MTBLightManagerModes)Enum.Parse(typeof(MTBLightManagerModes), evaluationString, true);
                }
            }
            catch (Exception ex)
            {
                throw new MTBException
                (
                    MTBResource.Instance.GetResString("errConfigFile"),
                    MTBExceptionCode.XMLError,
                    ex,
                    new object[] { "MTBCtrlMicroscopeManagerCan29Stands" }
                );
            }

            // With no previous configuration, or with a change already detected by the base, there
            // is nothing more to compare.
            if (toCompare == null || ConfigurationHasChanged)
            {
                return;
            }

            // The previous configuration must be an instance of this class for the cast to
            // succeed.
            MTBCtrlMicroscopeManagerCan29Stands other = (MTBCtrlMicroscopeManagerCan29Stands)toCompare;

            if (m_LightManagerModes807 != other.m_LightManagerModes807)
            {
                ConfigurationHasChanged = true;
            }
        }
        /// <summary>
        /// The stage is taken from the full configuration because the axes' scaling and offset
        /// settings are needed. Both axes must be of the Can29Stands axis type; otherwise m_XAxis
        /// and m_YAxis stay null.
        /// </summary>
        public override void Init()
        {
            base.Init();

            // we have to get the stage for measurement of x and y (not parcentral)
            // for scaling and offset we have to read the stage configuration
            MTBCtrlStage stage = (MTBCtrlStage)m_Device.Root.GetComponentFullConfig("MTBStage");
            if (stage != null && stage.XAxis is MTBCtrlStageAxisCan29Stands && stage.YAxis is MTBCtrlStageAxisCan29Stands)
            {
                m_XAxis = (MTBCtrlStageAxisCan29Stands)stage.XAxis;
                m_YAxis = (MTBCtrlStageAxisCan29Stands)stage.YAxis;
            }
        }
        /// <summary>
        /// The base must succeed first. Monitoring is then started, which reads every feature state
        /// from the stand and raises its event. Light manager modes and key labels follow, gated by
        /// application version, and the safety node is probed last.
        /// </summary>
        public override bool InitFromHardware()
        {
            if (!base.InitFromHardware()) return false;

            // we want to monitor certain status changes in the microscope, 
            // so we register the client for monitoring
            StartMonitoring("MainCtrl");

            // Both bounds are exclusive. For example, version 0.807 takes the configured 807
            // modes, while 0.8069 and 2.0 keep whatever m_LightManagerModes already holds.
            if (m_Device.ApplicationVersion > 0.8069 && m_Device.ApplicationVersion < 2.0)
            {
                m_LightManagerModes = m_LightManagerModes807;
            }

            // key functions labeling
            if (m_Device.ApplicationVersion > 1.1059)
            {
                // Above application version 1.1059 ten keys are assumed, and their labels are read
                // one hardware request at a time from entries 0x10 to 0x19. Older versions leave
                // m_KeyLabels and m_HasLabeling as they were.
                m_KeyCount = 10;
                m_KeyLabels = new ArrayList();
                m_HasLabeling = true;
                m_KeyLabels.Clear();
                for (int i = 0; i < m_KeyCount; i++)
                {
                    m_KeyLabels.Add(ReadKeyLabel(i));
                }
            }

            // Failures inside InitializeSafety do not fail initialization; once the base has
            // succeeded, this method returns true.
            InitializeSafety();

            return (true);
        }

        /// <summary>
        /// Runs after the base finishes. When parcentral correction is available and both stage
        /// axes were found, the X offset (axis 38) and Y offset (axis 39) are read from the stand
        /// and pushed to the axes.
        /// </summary>
        public override bool FinishInitialization()
        {
            if (!base.FinishInitialization())
            {
                return false;
            }

            if (m_HasParcentralCorrection)
            {
                if (m_XAxis != null && m_YAxis != null)
                {
                    // A failed read yields 0, and that 0 is still pushed to the axis.
                    m_XAxisCorrectionOffset = ReadCorrectionOffset(38);
                    m_YAxisCorrectionOffset = ReadCorrectionOffset(39);

                    // the check if the values are plausible is done in the stage axis devices
                    m_XAxis.SetNewCorrectionOffset(m_XAxisCorrectionOffset);
                    m_YAxis.SetNewCorrectionOffset(m_YAxisCorrectionOffset);
                }
                else
                {
                    // Without both axes, parcentral correction and its silent mode are switched
                    // off. Any later StartMonitoring call then skips their hardware reads.
                    m_HasParcentralCorrection = false;
                    m_HasParcentralCorrectionSilentMode = false;
                }
            }

            return (true);
        }

        #endregion initialization
        #region event handling

        /// <summary>
        /// Check the incoming messages and generate microscope manager events.
        /// Do not forward all parameters to analyse because the events are generated here.
        /// </summary>
        protected override void AnalyseMessage(CZCom_MessageType msgType, Int16 destAddr, Int16 sourceAddr, Int16 cmdClass,
            Int16 cmdNr, Int16 cmdSubNr, Int16 PID, object message)
        {
            // DBNull.Value stands for a message without payload, in which case data stays null.
            byte[] data = null;
            if (message != System.DBNull.Value)
            {
                data = (byte[])message;
            }
            // all eSIOB messages are CAN 2.0A
            if ((msgType == CZCom_MessageType.Can_29_Std_A_Msg) &&
                (sourceAddr == (Int16)((MTBCtrlCanPortDevice)m_Device).CanNodeAddress))
            {
                // Only CAN 2.0A messages from the stand's own node, with command number
                // FORWARDED_COMMAND or ControlDescriptor, get past these checks. Every other
                // message returns here and is not forwarded to the parfocal/parcentral or
                // objective protection helpers either.
                if (cmdNr != FORWARDED_COMMAND &&
                    cmdNr != (Int16)MTBMessageCanCommands.ControlDescriptor)
                {
                    return;
                }
            }
            else
            {
                return;
            }

            // Throughout the switch, each handler raises its event before storing the new value in
            // the cached field, so handlers still see the old cached state.
            switch (cmdClass)
            {
                case ANSWER_COMMAND_CLASS:
                    switch (cmdSubNr)
                    {
                        // descriptor value read (focus and lightmanager)
                        case DESCRIPTOR_SUBCOMMAND:
                            Object[] msgValues;
                            // The payload is decoded as an Int16 descriptor followed by a byte
                            // entry. The arms below read the parameter type from data[3] and the
                            // value from data[4].
                            msgValues = MTBTool.ConvertCan29Data(data, new Type[] { typeof(Int16), typeof(Byte) });
                            // Descriptor answers are decoded before this check, but only those
                            // with command number ControlDescriptor are evaluated; the same
                            // sub-command under FORWARDED_COMMAND is ignored.
                            if (cmdNr != (Int16)MTBMessageCanCommands.ControlDescriptor)
                            {
                                break;
                            }
                            Int16 mtbDescriptor;
                            Byte mtbEntry;
                            MainToMTBDescriptor((Int16)msgValues[0], (byte)msgValues[1], out mtbDescriptor, out mtbEntry);
                            switch (mtbDescriptor)
                            {
                                case MTB_FOCUSDESCRIPTORID:
                                    switch (mtbEntry)
                                    {
                                        // Shared by the on/off entries below: an answer whose
                                        // parameter type is not OnOffType is ignored, a value of
                                        // exactly 1 means on, and any other value means off.
                                        case MTB_PARFOCALCORRECTIONENTRYNR:
                                            if (data[3] != (byte)MTBMessageParameterType.OnOffType)
                                            {
                                                break;
                                            }
                                            MTBOnOff onOffPfc = (data[4] == 1) ? MTBOnOff.MTBOn : MTBOnOff.MTBOff;
                                            OnMTBParfocalCorrectionChangedEvent(onOffPfc);
                                            m_ParfocalCorrectionOnOff = onOffPfc;
                                            break;
                                        case MTB_LOADWORKCOUPLINGENTRYNR:
                                            if (data[3] != (byte)MTBMessageParameterType.OnOffType)
                                            {
                                                break;
                                            }
                                            MTBOnOff onOffLwc = (data[4] == 1) ? MTBOnOff.MTBOn : MTBOnOff.MTBOff;
                                            OnMTBLoadWorkCouplingOnOffChanged(onOffLwc);
                                            m_LoadWorkCouplingOnOff = onOffLwc;
                                            break;
                                        // This parcentral answer updates the state even when
                                        // m_HasParcentralCorrection is false.
                                        case MTB_PARCENTRALCORRECTIONENTRYNR:
                                            if (data[3] != (byte)MTBMessageParameterType.OnOffType)
                                            {
                                                break;
                                            }
                                            MTBOnOff onOffPcc = (data[4] == 1) ? MTBOnOff.MTBOn : MTBOnOff.MTBOff;
                                            OnMTBParcentralCorrectionOnOffChangedEvent(onOffPcc);
                                            m_ParcentralCorrectionOnOff = onOffPcc;
                                            break;
                                        case MTB_PARCENTRALSILENTMODEENTRYNR:
                                            if (data[3] != (byte)MTBMessageParameterType.OnOffType)
                                            {
                                                break;
                                            }
                                            MTBOnOff onOffPsm = (data[4] == 1) ? MTBOnOff.MTBOn : MTBOnOff.MTBOff;
                                            OnMTBParcentralCorrectionSilentModeOnOffChangedEvent(onOffPsm);
                                            m_ParcentralCorrectionSilentModeOnOff = onOffPsm;
                                            break;
                                        case MTB_OBJECTIVECORRFOCUSCORRECTIONENTRYNR:
                                            if (data[3] != (byte)MTBMessageParameterType.OnOffType)
                                            {
                                                break;
                                            }
                                            MTBOnOff onOffObjectiveCorrFocusCorrection = (data[4] == 1) ? MTBOnOff.MTBOn : MTBOnOff.MTBOff;
                                            OnMTBObjectiveCorrFocusCorrectionChangedEvent(onOffObjectiveCorrFocusCorrection);
                                            m_ObjectiveCorrFocusCorrectionOnOff = onOffObjectiveCorrFocusCorrection;
                                            break;
                                    }
                                    break;
                                case MTB_LIGHTMANAGERDESCRIPTORID:
                                    switch (mtbEntry)
                                    {
                                        case MTB_DAZZLEPROTECTIONENTRYNR:
                                            if (data[3] != (byte)MTBMessageParameterType.OnOffType)
                                            {
                                                break;
                                            }
                                            MTBOnOff onOffDazzleProtection = (data[4] == 1) ? MTBOnOff.MTBOn : MTBOnOff.MTBOff;
                                            OnMTBDazzleProtectionOnOffChangedEvent(onOffDazzleProtection);
                                            m_DazzleProtectionOnOff = onOffDazzleProtection;
                                            break;
                                        // The new mode combines the bit just received with the
                                        // events bit implied by the cached mode. Manual and
                                        // DirectControlled stand for events entry 0, and Auto and
                                        // AutoLiveOnly stand for events entry 1, matching
                                        // ReadContrastManagerMode. For example, a cached Auto with
                                        // this entry turning 0 becomes AutoLiveOnly (0,1), and a
                                        // cached Manual with it turning 1 becomes DirectControlled
                                        // (1,0).
                                        case MTB_CONTRASTMANAGERENTRYNR:
                                            if (data[3] != (byte)MTBMessageParameterType.OnOffType)
                                            {
                                                break;
                                            }
                                            MTBContrastManagerModes contrastMode;
                                            if (data[4] == 1)
                                            {
                                                // bit 0 switched on
                                                if (m_ContrastManagerMode == MTBContrastManagerModes.MTBManual ||
                                                    m_ContrastManagerMode == MTBContrastManagerModes.MTBDirectControlled)
                                                {
                                                    contrastMode = MTBContrastManagerModes.MTBDirectControlled;
                                                }
                                                else
                                                {
                                                    contrastMode = MTBContrastManagerModes.MTBAuto;
                                                }
                                            }
                                            else
                                            {
                                                if (m_ContrastManagerMode == MTBContrastManagerModes.MTBManual ||
                                                     m_ContrastManagerMode == MTBContrastManagerModes.MTBDirectControlled)
                                                {
                                                    contrastMode = MTBContrastManagerModes.MTBManual;
                                                }
                                                else
                                                {
                                                    contrastMode = MTBContrastManagerModes.MTBAutoLiveOnly;
                                                }
                                            }
                                            OnMTBContrastManagerModeChangedEvent(contrastMode);
                                            m_ContrastManagerMode = contrastMode;
                                            break;
                                        // This is the mirror of the contrast manager entry. Auto
                                        // and DirectControlled imply contrast entry 1, and Manual
                                        // and AutoLiveOnly imply 0, combined with the events bit
                                        // just received. For example, a cached DirectControlled
                                        // (1,0) receiving events bit 1 becomes Auto (1,1), and a
                                        // cached AutoLiveOnly (0,1) receiving 0 becomes Manual
                                        // (0,0).
                                        case MTB_CONTRASTMANAGEREVENTSENTRYNR:
                                            if (data[3] != (byte)MTBMessageParameterType.OnOffType)
                                            {
                                                break;
                                            }
                                            if (data[4] == 1)
                                            {
                                                // bit 0 switched on
                                                if (m_ContrastManagerMode == MTBContrastManagerModes.MTBAuto ||
                                                    m_ContrastManagerMode == MTBContrastManagerModes.MTBDirectControlled)
                                                {
                                                    contrastMode = MTBContrastManagerModes.MTBAuto;
                                                }
                                                else
                                                {
                                                    contrastMode = MTBContrastManagerModes.MTBAutoLiveOnly;
                                                }
                                            }
                                            else
                                            {
                                                if (m_ContrastManagerMode == MTBContrastManagerModes.MTBAuto ||
                                                    m_ContrastManagerMode == MTBContrastManagerModes.MTBDirectControlled)
                                                {
                                                    contrastMode = MTBContrastManagerModes.MTBDirectControlled;
                                                }
                                                else
                                                {
                                                    contrastMode = MTBContrastManagerModes.MTBManual;
                                                }
                                            }
                                            OnMTBContrastManagerModeChangedEvent(contrastMode);
                                            m_ContrastManagerMode = contrastMode;
                                            break;
                                        // This entry carries both temporary on/off and, from
                                        // version 0.807, the light mode. Any value of 1 or more
                                        // counts as on, because both 1 and 2 mean on with
                                        // different modes.
                                        case MTB_LIGHTMANAGERENTRYNR:
                                            MTBOnOff lightManagerTemporaryOnOff;
                                            if (data[3] == (byte)MTBMessageParameterType.OnOffType)
                                            {
                                                lightManagerTemporaryOnOff = (data[4] >= 1) ? MTBOnOff.MTBOn : MTBOnOff.MTBOff;
                                                OnMTBLightManagerTemporaryOnOffChangedEvent(lightManagerTemporaryOnOff);
                                                m_LightManagerTemporaryOnOff = lightManagerTemporaryOnOff;
                                            }
                                            // The mode part is evaluated even when the parameter
                                            // type was not OnOffType. A value of 1 selects
                                            // Fix3200K and 2 selects LEDFix6500K. Any other value,
                                            // including 0 (off), keeps the cached mode, and the
                                            // mode event is still raised.
                                            if (m_Device.ApplicationVersion < 0.807f)
                                            {
                                                break;
                                            }
                                            MTBLightManagerModes lightMode = m_LightManagerMode;
                                            switch (data[4])
                                            {
                                                case 0x01:
                                                    lightMode = MTBLightManagerModes.MTBFix3200KSafeMode;
                                                    break;
                                                case 0x02:
                                                    lightMode = MTBLightManagerModes.MTBLEDFix6500KSafeMode;
                                                    break;
                                            }
                                            OnMTBLightManagerModeChangedEvent(lightMode);
                                            m_LightManagerMode = lightMode;
                                            break;
                                        // Used by stands below version 0.807. Value 1 means
                                        // Fix5000K and anything else Fix3200K, the same mapping
                                        // ReadLightManagerMode uses for older versions.
                                        case MTB_LIGHTMANAGERFIX3200KENTRYNR:
                                            if (data[3] != (byte)MTBMessageParameterType.OnOffType)
                                            {
                                                break;
                                            }
                                            MTBLightManagerModes lightManagerMode = (data[4] == 1) ?
                                                MTBLightManagerModes.MTBFix5000KSafeMode : MTBLightManagerModes.MTBFix3200KSafeMode;
                                            OnMTBLightManagerModeChangedEvent(lightManagerMode);
                                            m_LightManagerMode = lightManagerMode;
                                            break;
                                    }
                                    break;
                                // Key label answers are recognised for entries 0x10 to 0x19 only,
                                // giving key index 0 to 9. For example, entry 0x13 becomes key 3.
                                // The label string is decoded from byte 4 onward, and an index not
                                // yet in the list is appended.
                                case MTB_KEYFUNCTIONSDESCRIPTORID:
                                    {
                                        if ((byte)msgValues[1] < 0x10 || (byte)msgValues[1] > 0x19)
                                        {
                                            break;
                                        }
                                        int keyIndex = (byte)msgValues[1] - 0x10;
                                        string label = MTBTool.ConvertCan29String(data, 4);
                                        OnMTBKeyFunctionsLabelChangedEvent(keyIndex, label);
                                        if (keyIndex >= m_KeyLabels.Count)
                                        {
                                            m_KeyLabels.Add(label);
                                        }
                                        else
                                        {
                                            m_KeyLabels[keyIndex] = label;
                                        }
                                        break;
                                    }
                            }
                            break;

                            #region Get Contrast Methods
                            // The payload is a 32-bit mask starting at byte 1, translated with
                            // ConvertContrastModeCan29StandsToMTB into the set of available
                            // contrast methods. These sub-command arms run for both accepted
                            // command numbers.
                            case (Int16)MTBMessageCanCommands.ControlGetContrastMethods: 
                            {
                                int mask = MTBTool.ConvertCan29Long(data, 1);
                                MTBContrastManagerContrastMethods contrastMethod = ConvertContrastModeCan29StandsToMTB(mask);
                                OnMTBContrastManagerContrastMethodsChangedEvent(contrastMethod);
                                m_ContrastManagerContrastMethods = contrastMethod;
                            }
                            break;
                            #endregion
                            #region Get Actual Contrast Method
                            // The same decoding as the available-methods answer, but the result is
                            // the currently active contrast method.
                            case (Int16)MTBMessageCanCommands.ControlGetContrastMethod: 
                            {
                                int mode = MTBTool.ConvertCan29Long(data, 1);
                                MTBContrastManagerContrastMethods contrastMethod = ConvertContrastModeCan29StandsToMTB(mode);
                                OnMTBContrastManagerContrastMethodChangedEvent(contrastMethod);
                                m_ContrastManagerContrastMethod = contrastMethod;
                            }
                            break;
                            #endregion
                            #region keybutton pressed
                            // A hotkey answer is acted on only when data[2] is 1 and data[1] is a
                            // key index from 0 to 9; the event receives that index.
                            case (Int16)MTBMessageCanCommands.ControlHotkey: 
                            {
                                if (data[2] != 1 || data[1] < 0 || data[1] > 9) // fixed to 10 keys
                                {
                                    break;
                                }
                                OnMTBKeyFunctionsExecuteEvent(data[1]);
                                break;
                            }
                            #endregion
                            #region Correction focus value read/ write
                            // Byte 0 names the axis and the offset is a CAN29 long from byte 1.
                            // Axis 38 updates X and axis 39 updates Y, and only if that stage axis
                            // was found in Init; other axes are ignored.
                            case (Int16)MTBMessageDescriptors.Executive_CorrectionPosition:
                                byte axis = data[0];
                                int offset = MTBTool.ConvertCan29Long(data, 1);

                                // only if we also have a scaling factor
                                if (m_XAxis != null && axis == 38)
                                {
                                    m_XAxis.SetNewCorrectionOffset(offset);
                                    m_XAxisCorrectionOffset = offset;
                                }
                                else 
                                    if (m_YAxis != null && axis == 39)
                                    {
                                        m_YAxis.SetNewCorrectionOffset(offset);
                                        m_YAxisCorrectionOffset = offset;
                                    }
                                break; 
                            #endregion
                            default:
                                break;
                    }
                    break;
            }
            // hand over the specific ParfocalParcentral device and Objective Protection Device
            if (m_ParfocalParcentralValues != null)
            {
                ((MTBParfocalParcentralValuesCan29Stands)m_ParfocalParcentralValues).AnalyseMessage(msgType, destAddr, sourceAddr,
                    cmdClass, cmdNr, cmdSubNr, PID, message);
            }
            // Both helpers, when created, receive the same raw arguments for every message that
            // passed the source and command filter, whether or not a case above handled it.
            if (m_ObjectiveProtection != null)
            {
                ((MTBObjectiveProtectionCan29Stands)m_ObjectiveProtection).AnalyseMessage(msgType, destAddr, sourceAddr,
                    cmdClass, cmdNr, cmdSubNr, PID, message);
            }

        }
        #endregion // event handling
        #region features and parameters

        // will be called if parfocal correction is available
        protected override bool CreateParfocalParcentralValues()
        {
            // Created once on first call and reused afterwards; the method always reports the
            // feature as available.
            if (m_ParfocalParcentralValues == null)
            {
                m_ParfocalParcentralValues =
                    new MTBParfocalParcentralValuesCan29Stands(this);
            }

            return true;
        }

        // will be called if objective protection feature is available
        protected override bool CreateObjectiveProtection()
        {
            // Objective protection is created only for application versions from 2.18 up to but
            // excluding 3.0. For example, 2.17 and 3.0 return false without creating anything,
            // while 2.5 creates the helper once.
            if ((m_Device.ApplicationVersion < 2f)
                || (m_Device.ApplicationVersion >= 2f && m_Device.ApplicationVersion < 2.18f)
                || (m_Device.ApplicationVersion >= 3f))
            {
                return false;
            }

            if (m_ObjectiveProtection == null)
            {
                m_ObjectiveProtection =
                    new MTBObjectiveProtectionCan29Stands(this);
            }

            return true;
        }

        #region parfocal correction

        /// <summary>
        /// Writes 1 for on and 0 for off to the parfocal correction entry of the focus descriptor.
        /// The matching read treats only exactly 1 as on.
        /// </summary>
        protected override void SetParfocalCorrectionOnOffCmd(MTBOnOff onOff)
        {
            ((MTBCtrlCan29Device)m_Device).WriteDescriptorCmd(false, (ushort)m_FocusDescriptorID, m_ParfocalCorrectionEntryNr, typeof(Byte),
                (byte)((onOff == MTBOnOff.MTBOn) ? 1 : 0));
        }

        /// <summary>
        /// Any value other than 1 read back, including 0, reports off.
        /// </summary>
        protected override MTBOnOff ReadParfocalCorrectionOnOff()
        {
            if ((byte)((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(false, (ushort)m_FocusDescriptorID, m_ParfocalCorrectionEntryNr, typeof(Byte)) != 1)
            {
                return MTBOnOff.MTBOff;
            }
            return MTBOnOff.MTBOn;
        }

        #endregion // parfocal correction
        #region load work coupling

        /// <summary>
        /// Does nothing when the stand has no load/work coupling, so no hardware write occurs.
        /// </summary>
        protected override void SetLoadWorkCouplingOnOffCmd(MTBOnOff onOff)
        {
            if (!m_HasLoadWorkCoupling)
            {
                return;
            }
            ((MTBCtrlCan29Device)m_Device).WriteDescriptorCmd(false, (ushort)m_FocusDescriptorID, m_LoadWorkCouplingEntryNr, typeof(Byte),
                (byte)((onOff == MTBOnOff.MTBOn) ? 1 : 0));
        }

        /// <summary>
        /// Reports off without a hardware read when the feature is absent; otherwise only a
        /// read-back value of 1 means on.
        /// </summary>
        protected override MTBOnOff ReadLoadWorkCouplingOnOff()
        {
            if (!m_HasLoadWorkCoupling)
            {
                return MTBOnOff.MTBOff;
            }
            if ((byte)((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(false, (ushort)m_FocusDescriptorID, m_LoadWorkCouplingEntryNr, typeof(Byte)) != 1)
            {
                return MTBOnOff.MTBOff;
            }
            return MTBOnOff.MTBOn;
        }

        #endregion
        #region safety aspects

        /// <summary>
        /// Reads the status word from the safety node and decides, by safety version and mode,
        /// whether the system may be interrupted. Any missing initialization or failed read yields
        /// MTB_SAFETY_DEACTIVATED. For example, version 204 with status 0x00008000 gives
        /// interruptable, while 0x04008000 gives not interruptable.
        /// </summary>
        protected override MTBLaserSafety ReadLaserSafety()
        {
            if (m_SafetyVersion == 0 || m_SafetyMode == 0)
            {
                return MTBLaserSafety.MTB_SAFETY_DEACTIVATED;
            }

            object readValue = null;
            byte[] parameters;
            bool success;

            // read current state of the hardware in CAN format
            parameters = new byte[1];
            // The status is requested from the safety node address, and a 32-bit unsigned value is
            // decoded from byte 1 of the answer.
            success = ((MTBCtrlCanPortDevice)m_Device).CanPort.SendReadCan29Msg(SAFETY_NODE_ADDRESS,
                (Int16)MTBMessageCommandClass.SystemClass, (Int16)MTBMessageCommandClass.ControlClass,
                (Int16)MTBMessageCanCommands.ControlCentralSafety, (Int16)MTBMessageDescriptors.CentralSafety_StatusByte,
                parameters, out readValue, ((MTBCtrlCanPortDevice)m_Device).CanProcID);
            if (!success)
            {
                return MTBLaserSafety.MTB_SAFETY_DEACTIVATED;
            }
            // hardware value read, now prepare the logic

            uint statusBits = MTBTool.ConvertCan29ULong((byte[])readValue, 1);
            // key switch = Scan permit
            bool keySwitchState = (statusBits & 0x8000u) != 0;

            // Versions below 200 decide on the key switch bit alone.
            if (m_SafetyVersion < 200)
            {
                // if the safety version does not provide the LEDG_ON bit, the system is
                // always interruptable if keyswitch is true
                if (keySwitchState)
                {
                    return MTBLaserSafety.MTB_SAFETY_INTERRUPTABLE;
                }
                else
                {
                    return MTBLaserSafety.MTB_SAFETY_NOTINTERRUPTABLE;
                }
            }
            // This condition holds when bit 0x04000000 of the status is clear.
            bool ledgConditionMet = ((statusBits & 0x04000000u) == 0);

            switch (m_SafetyVersion)
            {
                // Version 202 depends on the mode read at initialization. Box needs only the key
                // switch, and Hood needs both the key switch and the condition. Any other mode
                // breaks out and falls through to not interruptable.
                case 202:
                    {
                        switch (m_SafetyMode)
                        {
                            case (byte)MTBCentralSafetyMode.CentralSafety_Box:
                                return (!keySwitchState) ?
                                    MTBLaserSafety.MTB_SAFETY_NOTINTERRUPTABLE : MTBLaserSafety.MTB_SAFETY_INTERRUPTABLE;
                            case (byte)MTBCentralSafetyMode.CentralSafety_Hood:
                                return (!keySwitchState || !ledgConditionMet) ?
                                    MTBLaserSafety.MTB_SAFETY_NOTINTERRUPTABLE : MTBLaserSafety.MTB_SAFETY_INTERRUPTABLE;
                        }
                        break;
                    }
                // These versions need both the key switch and the condition, regardless of mode.
                case 204:
                case 207:
                case 208:
                    {
                        return (!keySwitchState || !ledgConditionMet) ?
                            MTBLaserSafety.MTB_SAFETY_NOTINTERRUPTABLE : MTBLaserSafety.MTB_SAFETY_INTERRUPTABLE;
                    }
                // Version 205 needs only the key switch.
                case 205:
                    {
                        return (!keySwitchState) ?
                            MTBLaserSafety.MTB_SAFETY_NOTINTERRUPTABLE : MTBLaserSafety.MTB_SAFETY_INTERRUPTABLE;
                    }
                // Versions 201 and 220 ignore the key switch and need only the condition.
                case 201:
                case 220:
                    {
                        return (!ledgConditionMet) ?
                            MTBLaserSafety.MTB_SAFETY_NOTINTERRUPTABLE : MTBLaserSafety.MTB_SAFETY_INTERRUPTABLE;
                    }
            }
            // Any version of 200 or higher that is not listed, for example 203 or 210, and version
            // 202 in an unlisted mode all end here as not interruptable.
            return MTBLaserSafety.MTB_SAFETY_NOTINTERRUPTABLE;
        }

        #endregion // safety aspects
        #region parcentral correction

        /// <summary>
        /// Uses the same 1/0 encoding as parfocal correction, on the parcentral correction entry of
        /// the focus descriptor.
        /// </summary>
        protected override void SetParcentralCorrectionOnOffCmd(MTBOnOff onOff)
        {
            ((MTBCtrlCan29Device)m_Device).WriteDescriptorCmd(false, (ushort)m_FocusDescriptorID, m_ParcentralCorrectionEntryNr, typeof(Byte),
                (byte)((onOff == MTBOnOff.MTBOn) ? 1 : 0));
        }

        /// <summary>
        /// Only a read-back value of 1 means on.
        /// </summary>
        protected override MTBOnOff ReadParcentralCorrectionOnOff()
        {
            if ((byte)((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(false, (ushort)m_FocusDescriptorID, m_ParcentralCorrectionEntryNr, typeof(Byte)) != 1)
            {
                return MTBOnOff.MTBOff;
            }
            return MTBOnOff.MTBOn;
        }

        /// <summary>
        /// Writes 1 for on and 0 for off to the silent mode entry of the focus descriptor.
        /// </summary>
        protected override void SetParcentralCorrectionSilentModeOnOffCmd(MTBOnOff onOff)
        {
            ((MTBCtrlCan29Device)m_Device).WriteDescriptorCmd(false, (ushort)m_FocusDescriptorID, m_ParcentralSilentModeEntryNr, typeof(Byte),
                (byte)((onOff == MTBOnOff.MTBOn) ? 1 : 0));
        }

        /// <summary>
        /// Only a read-back value of 1 means on.
        /// </summary>
        protected override MTBOnOff ReadParcentralCorrectionSilentModeOnOff()
        {
            if ((byte)((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(false, (ushort)m_FocusDescriptorID, m_ParcentralSilentModeEntryNr, typeof(Byte)) != 1)
            {
                return MTBOnOff.MTBOff;
            }
            return MTBOnOff.MTBOn;
        }

        #endregion // parcentral correction
        #region objective protection

        /// <summary>
        /// Without the stand entry, the setting is kept in software only: the event is raised and
        /// the cached field updated at once, with no hardware write. With the entry, the cached
        /// state changes only when the stand's answer arrives in AnalyseMessage.
        /// </summary>
        protected override void SetObjectiveCorrFocusCorrectionOnOffCmd(MTBOnOff onOff)
        {
            if (!m_HasObjectiveCorrFocusCorrectionEntry)
            {
                OnMTBObjectiveCorrFocusCorrectionChangedEvent(onOff);
                m_ObjectiveCorrFocusCorrectionOnOff = onOff;
                return;
            }
            ((MTBCtrlCan29Device)m_Device).WriteDescriptorCmd(false, (ushort)m_FocusDescriptorID, m_ObjectiveCorrFocusCorrectionEntryNr, typeof(Byte),
                (byte)((onOff == MTBOnOff.MTBOn) ? 1 : 0));
        }

        /// <summary>
        /// Without the stand entry, the cached value set by the setter is returned.
        /// </summary>
        protected override MTBOnOff ReadObjectiveCorrFocusCorrectionOnOff()
        {
            if (!m_HasObjectiveCorrFocusCorrectionEntry)
            {
                return m_ObjectiveCorrFocusCorrectionOnOff;
            }
            if ((byte)((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(false, (ushort)m_FocusDescriptorID, m_ObjectiveCorrFocusCorrectionEntryNr, typeof(Byte)) != 1)
            {
                return MTBOnOff.MTBOff;
            }
            return MTBOnOff.MTBOn;
        }

        /// <summary>
        /// All three conditions must hold. The feature is available and switched on, the focus
        /// reports the load position, and the objective changer from the full configuration stands
        /// at the given position. For example, a changer at position 3 queried with 4 yields false.
        /// </summary>
        public override bool ObjectiveCorrFocusCorrectionAllowed(int objChangerPosition)
        {
            // not supported
            if (!m_HasObjectiveCorrFocusCorrection || m_ObjectiveCorrFocusCorrectionOnOff == MTBOnOff.MTBOff)
            {
                return false;
            }
            // protection only allowed in load mode
            if (m_Focus == null || ((MTBCtrlAxis)m_Focus).GetLoadWork() != MTBLoadWorkPosition.MTBLoad)
            {
                return false;
            }
            // protection only allowed if lens nosepiece had reached its destination
            MTBCtrlChanger objectiveChanger =
                (MTBCtrlChanger)m_Device.Root.GetComponentFullConfig("MTBObjectiveChanger");
            if (objectiveChanger == null || objectiveChanger.Position != objChangerPosition)
            {
                return false;
            }
            return true;
        }

        #endregion // objective protection
        #region monitoring

        /// <summary>
        /// After the base succeeds, each state is read from the hardware, its event is raised and
        /// the result cached, so listeners start from the stand's actual state. The contrast mode
        /// is read before the contrast-method reads. ReadLightManagerTemporaryOnOff raises a light
        /// manager mode event itself on newer stands, so that event can fire twice here.
        /// </summary>
        public override bool StartMonitoring(string clientID)
        {
            if (!base.StartMonitoring(clientID))
            {
                return false;
            }

            MTBOnOff onOff;
            onOff = ReadParfocalCorrectionOnOff();
            OnMTBParfocalCorrectionChangedEvent(onOff);
            m_ParfocalCorrectionOnOff = onOff;
            onOff = ReadDazzleProtectionOnOff();
            OnMTBDazzleProtectionOnOffChangedEvent(onOff);
            m_DazzleProtectionOnOff = onOff;

            MTBContrastManagerModes contrastMode = ReadContrastManagerMode();
            OnMTBContrastManagerModeChangedEvent(contrastMode);
            m_ContrastManagerMode = contrastMode;
            MTBContrastManagerContrastMethods contrastMethod  = ReadContrastManagerContrastMethods();
            OnMTBContrastManagerContrastMethodsChangedEvent(contrastMethod);
            m_ContrastManagerContrastMethods = contrastMethod;
            contrastMethod = ReadContrastManagerContrastMethod();
            OnMTBContrastManagerContrastMethodChangedEvent(contrastMethod);
            m_ContrastManagerContrastMethod = contrastMethod;

            MTBLightManagerModes lightManagerMode = ReadLightManagerMode();
            OnMTBLightManagerModeChangedEvent(lightManagerMode);
            m_LightManagerMode = lightManagerMode;
            onOff = ReadLightManagerTemporaryOnOff();
            OnMTBLightManagerTemporaryOnOffChangedEvent(onOff);
            m_LightManagerTemporaryOnOff = onOff;

            // The event is raised even when load/work coupling is absent, in which case the read
            // reports off without touching the hardware.
            onOff = ReadLoadWorkCouplingOnOff();
            OnMTBLoadWorkCouplingOnOffChanged(onOff);
            m_LoadWorkCouplingOnOff = onOff;

            // Parcentral reads happen only when the feature is flagged, and silent mode only when
            // both flags are set.
            if (m_HasParcentralCorrection)
            {
                onOff = ReadParcentralCorrectionOnOff();
                OnMTBParcentralCorrectionOnOffChangedEvent(onOff);
                m_ParcentralCorrectionOnOff = onOff;

                if (m_HasParcentralCorrectionSilentMode)
                {
                    onOff = ReadParcentralCorrectionSilentModeOnOff();
                    OnMTBParcentralCorrectionSilentModeOnOffChangedEvent(onOff);
                    m_ParcentralCorrectionSilentModeOnOff = onOff;
                }
            }

            // Objective protection monitoring starts only if CreateObjectiveProtection created the
            // helper.
            if (m_ObjectiveProtection != null)
            {
                m_ObjectiveProtection.StartMonitoring();
            }

            return true;
        }
        #endregion // monitoring

        #region KeyFunctions

        /// <summary>
        /// Key indexes 0 to 9 map to entries 0x10 to 0x19. SetKeyLabel has checked the index.
        /// </summary>
        public override void SetKeyLabelCmd(int keyIndex, String label)
        {
            byte entryNumber = (byte)(0x10 + keyIndex);
            ((MTBCtrlCan29Device)m_Device).WriteDescriptorCmd(false, (ushort)MTB_KEYFUNCTIONSDESCRIPTORID, entryNumber, typeof(string), label);
        }
        protected override String ReadKeyLabel(int keyIndex)
        {
            byte entryNumber = (byte)(0x10 + keyIndex);
            // Called once per key by InitFromHardware. The same entries are recognised in key
            // label answers in AnalyseMessage, which keep m_KeyLabels current afterwards.
            return (String)(((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(false, (ushort)MTB_KEYFUNCTIONSDESCRIPTORID, entryNumber, typeof(String)));
        }

        /// <summary>
        /// No message is sent to the stand. The same key execute event as a hardware hotkey press
        /// is raised, mode and timeout are not used, and true is always returned.
        /// </summary>
        public override bool ExecuteVirtualKeyCmd(int keyIndex, MTBCmdSetModes mode, int timeout)
        {
            OnMTBKeyFunctionsExecuteEvent(keyIndex);
            return true;
        }

        #endregion // keyfunctions
        #region contrast manager

        /// <summary>
        /// Bit layout of the stand's contrast method mask. The low 16 bits are transmitted-light
        /// methods and the high 16 bits reflected-light methods. TL_Dic combines 16+32+64+128 =
        /// 0xF0 and TL_Phase 256+512+1024+2048 = 0xF00.
        /// </summary>
        [Flags]
        private enum Can29StandsContrastModes : uint
        {
            Off = 0,
            TL_Brightfield = 1,
            _TL_begin_ = TL_Brightfield,
            TL_Darkfield = 2,
            TL_Pol = 4,
            TL_Dic0 = 16,
            TL_Dic1 = 32,
            TL_Dic2 = 64,
            TL_Dic3 = 128,
            TL_Dic = TL_Dic0 | TL_Dic1 | TL_Dic2 | TL_Dic3,
            TL_Phase0 = 256,
            TL_Phase1 = 512,
            TL_Phase2 = 1024,
            TL_Phase3 = 2048,
            TL_Phase = TL_Phase0 | TL_Phase1 | TL_Phase2 | TL_Phase3,
            TL_Contrast = 0x0000FFFF,
            _TL_end_ = TL_Phase3,
            RL_Brightfield = 65536,
            _RL_begin_ = RL_Brightfield,
            RL_Darkfield = 131072,
            RL_Pol = 262144,
            RL_Fluor = 524288,
            RL_Dic = 1048576,
            RL_CDic = 2097152,
            RL_DicR = 4194304,
            _RL_end_ = RL_DicR,
            RL_Contrast = 0xFFFF0000,
            Brightfield = TL_Brightfield | RL_Brightfield,
            Darkfield = TL_Darkfield | RL_Darkfield,
            DIC = TL_Dic | RL_Dic | RL_CDic | RL_DicR,
            Pol = TL_Pol | RL_Pol
        }

        /// <summary>
        /// Each MTB flag is set if any bit of its stand group is set. For example, 0x00010001
        /// becomes TL_BF_On | RL_BF_On, and 0x20 (TL_Dic1 alone) becomes TL_DIC_On. RL_CDic and
        /// RL_DicR have no test here, so those bits alone give Off.
        /// </summary>
        public MTBContrastManagerContrastMethods ConvertContrastModeCan29StandsToMTB(int phoenixModes)
        {
            MTBContrastManagerContrastMethods mtbModes = 0;
            if ((phoenixModes & (int)Can29StandsContrastModes.TL_Brightfield) > 0)
                mtbModes |= MTBContrastManagerContrastMethods.TL_BF_On;
            if ((phoenixModes & (int)Can29StandsContrastModes.TL_Phase) > 0)
                mtbModes |= MTBContrastManagerContrastMethods.TL_PH_On;
            if ((phoenixModes & (int)Can29StandsContrastModes.TL_Darkfield) > 0)
                mtbModes |= MTBContrastManagerContrastMethods.TL_DF_On;
            if ((phoenixModes & (int)Can29StandsContrastModes.TL_Dic) > 0)
                mtbModes |= MTBContrastManagerContrastMethods.TL_DIC_On;
            if ((phoenixModes & (int)Can29StandsContrastModes.TL_Pol) > 0)
                mtbModes |= MTBContrastManagerContrastMethods.TL_POL_On;
            if ((phoenixModes & (int)Can29StandsContrastModes.RL_Brightfield) > 0)
                mtbModes |= MTBContrastManagerContrastMethods.RL_BF_On;
            if ((phoenixModes & (int)Can29StandsContrastModes.RL_Fluor) > 0)
                mtbModes |= MTBContrastManagerContrastMethods.RL_FL_On;
            if ((phoenixModes & (int)Can29StandsContrastModes.RL_Darkfield) > 0)
                mtbModes |= MTBContrastManagerContrastMethods.RL_DF_On;
            if ((phoenixModes & (int)Can29StandsContrastModes.RL_Dic) > 0)
                mtbModes |= MTBContrastManagerContrastMethods.RL_LC_On;
            if ((phoenixModes & (int)Can29StandsContrastModes.RL_Pol) > 0)
                mtbModes |= MTBContrastManagerContrastMethods.RL_POL_On;
            return mtbModes;
        }

        /// <summary>
        /// This fixed set is returned without a hardware read and matches the one set in the
        /// constructor.
        /// </summary>
        protected override MTBContrastManagerModes ReadContrastManagerModes()
        {
            return MTBContrastManagerModes.MTBManual | MTBContrastManagerModes.MTBAutoLiveOnly | MTBContrastManagerModes.MTBAuto;
        }

        /// <summary>
        /// A mode is stored as two bytes, the contrast manager entry and the events entry: Manual
        /// is (0,0), AutoLiveOnly is (0,1) and Auto is (1,1). Any other mode, such as
        /// DirectControlled, keeps the initial (0,0) and is written like Manual. Both entries are
        /// written in that order.
        /// </summary>
        protected override void SetContrastManagerModeCmd(MTBContrastManagerModes mode)
        {
            byte descriptorEntry = 0;
            byte eventEntry = 0;
            switch (mode)
            {
                case MTBContrastManagerModes.MTBManual:
                    descriptorEntry = 0;
                    eventEntry = 0;
                    break;
                case MTBContrastManagerModes.MTBAutoLiveOnly:
                    descriptorEntry = 0;
                    eventEntry = 1;
                    break;
                case MTBContrastManagerModes.MTBAuto:
                    descriptorEntry = 1;
                    eventEntry = 1;
                    break;
            }
            ((MTBCtrlCan29Device)m_Device).WriteDescriptorCmd(false, (ushort)m_LightmanagerDescriptorID, m_ContrastManagerEntryNr, typeof(Byte),
                descriptorEntry);
            ((MTBCtrlCan29Device)m_Device).WriteDescriptorCmd(false, (ushort)m_LightmanagerDescriptorID, m_ContrastManagerEventsEntryNr, typeof(Byte),
                eventEntry);
        }

        /// <summary>
        /// Inverse of SetContrastManagerModeCmd. The pair (1,0), and any value other than 0 or 1 in
        /// either entry, reports DirectControlled.
        /// </summary>
        protected override MTBContrastManagerModes ReadContrastManagerMode()
        {
            byte descriptorEntry = (byte)((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(false, (ushort)m_LightmanagerDescriptorID,
                m_ContrastManagerEntryNr, typeof(Byte));
            byte eventEntry = (byte)((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(false, (ushort)m_LightmanagerDescriptorID,
                m_ContrastManagerEventsEntryNr, typeof(Byte));
            if (descriptorEntry == 0 && eventEntry == 1)
            {
                return MTBContrastManagerModes.MTBAutoLiveOnly;
            }
            else if (descriptorEntry == 1 && eventEntry == 1)
            {
                return MTBContrastManagerModes.MTBAuto;
            }
            else if (descriptorEntry == 0 && eventEntry == 0)
            {
                return MTBContrastManagerModes.MTBManual;
            }
            else
            {
                return MTBContrastManagerModes.MTBDirectControlled;
            }
        }

        /// <summary>
        /// Sends a read to the stand node with sub-command ControlGetContrastMethods and a single 0
        /// byte. The mask starts at byte 1 of the answer, and a failed read reports Off.
        /// </summary>
        protected override MTBContrastManagerContrastMethods ReadContrastManagerContrastMethods()
        {
            object readValue;
            if (!((MTBCtrlCanPortDevice)m_Device).CanPort.SendReadCan29Msg((Int16)((MTBCtrlCanPortDevice)m_Device).CanNodeAddress,
                    (Int16)MTBMessageCommandClass.SystemClass, (Int16)MTBMessageCommandClass.ControlClass,
                    (Int16)MTBMessageCanCommands.ControlDescriptor, (Int16)MTBMessageCanCommands.ControlGetContrastMethods,
                    (byte)0, out readValue, ((MTBCtrlCanPortDevice)m_Device).CanProcID))
            {
                return MTBContrastManagerContrastMethods.Off;
            }
            int contrastMask = MTBTool.ConvertCan29Long((byte[])readValue, 1);
            return ConvertContrastModeCan29StandsToMTB(contrastMask);
        }

        /// <summary>
        /// Inverse of ConvertContrastModeCan29StandsToMTB. A group flag sets every bit of its
        /// group, so TL_PH_On becomes 0xF00, which converts back to TL_PH_On. RL_LC_On sets only
        /// RL_Dic.
        /// </summary>
        protected override void SetContrastManagerContrastMethodCmd(MTBContrastManagerContrastMethods method)
        {
            int mask = 0;
            if (((int)method & (int)MTBContrastManagerContrastMethods.TL_BF_On) > 0)
                mask |= (int)Can29StandsContrastModes.TL_Brightfield;
            if (((int)method & (int)MTBContrastManagerContrastMethods.TL_PH_On) > 0)
                mask |= (int)Can29StandsContrastModes.TL_Phase;
            if (((int)method & (int)MTBContrastManagerContrastMethods.TL_DF_On) > 0)
                mask |= (int)Can29StandsContrastModes.TL_Darkfield;
            if (((int)method & (int)MTBContrastManagerContrastMethods.TL_DIC_On) > 0)
                mask |= (int)Can29StandsContrastModes.TL_Dic;
            if (((int)method & (int)MTBContrastManagerContrastMethods.TL_POL_On) > 0)
                mask |= (int)Can29StandsContrastModes.TL_Pol;
            if (((int)method & (int)MTBContrastManagerContrastMethods.RL_BF_On) > 0)
                mask |= (int)Can29StandsContrastModes.RL_Brightfield;
            if (((int)method & (int)MTBContrastManagerContrastMethods.RL_FL_On) > 0)
                mask |= (int)Can29StandsContrastModes.RL_Fluor;
            if (((int)method & (int)MTBContrastManagerContrastMethods.RL_DF_On) > 0)
                mask |= (int)Can29StandsContrastModes.RL_Darkfield;
            if (((int)method & (int)MTBContrastManagerContrastMethods.RL_LC_On) > 0)
                mask |= (int)Can29StandsContrastModes.RL_Dic;
            if (((int)method & (int)MTBContrastManagerContrastMethods.RL_POL_On) > 0)
                mask |= (int)Can29StandsContrastModes.RL_Pol;

            // The message parameters are a leading 0 byte followed by the mask. They are sent with
            // SendMessage, so no answer is awaited here.
            byte[] messageParams = MTBTool.ConvertCan29Data((byte)0, mask);

            ((MTBCtrlCanPortDevice)m_Device).CanPort.SendMessage(CZCom_MessageType.Can_29_Std_A_Msg,
                (Int16)((MTBCtrlCanPortDevice)m_Device).CanNodeAddress,
                (Int16)MTBMessageCommandClass.SystemClass, SET_COMMAND_CLASS,
                (Int16)MTBMessageCanCommands.ControlDescriptor, (Int16)MTBMessageCanCommands.ControlSetContrastMode,
                ((MTBCtrlCanPortDevice)m_Device).CanProcID, messageParams);
        }

        /// <summary>
        /// The same request as ReadContrastManagerContrastMethods but with sub-command
        /// ControlGetContrastMethod, returning the active method; a failed read reports Off.
        /// </summary>
        protected override MTBContrastManagerContrastMethods ReadContrastManagerContrastMethod()
        {
            object readValue;
            if (!((MTBCtrlCanPortDevice)m_Device).CanPort.SendReadCan29Msg((Int16)((MTBCtrlCanPortDevice)m_Device).CanNodeAddress,
                    (Int16)MTBMessageCommandClass.SystemClass, (Int16)MTBMessageCommandClass.ControlClass, 
                    (Int16)MTBMessageCanCommands.ControlDescriptor, (Int16)MTBMessageCanCommands.ControlGetContrastMethod,
                    0, out readValue, ((MTBCtrlCanPortDevice)m_Device).CanProcID))
            {
                return MTBContrastManagerContrastMethods.Off;
            }
            int contrastMask = MTBTool.ConvertCan29Long((byte[])readValue, 1);
            return ConvertContrastModeCan29StandsToMTB(contrastMask);
        }

        #endregion // contrast manager
        #region light manager

        /// <summary>
        /// From version 0.807 the mode is one value in the light manager entry: 1 for Fix3200K, 2
        /// for LEDFix6500K, and 0 for every other mode. This entry also carries temporary on/off,
        /// so writing 0 switches the light manager off. Older stands write 1 for Fix5000K and 0
        /// otherwise to the 3200K entry.
        /// </summary>
        protected override void SetLightManagerModeCmd(MTBLightManagerModes mode)
        {
            if (m_Device.ApplicationVersion >= 0.807f)
            {
                byte entry = 0x00;
                switch (mode)
                {
                    case MTBLightManagerModes.MTBFix3200KSafeMode:
                        entry = 0x01;
                        break;
                    case MTBLightManagerModes.MTBLEDFix6500KSafeMode:
                        entry = 0x02;
                        break;
                }
                ((MTBCtrlCan29Device)m_Device).WriteDescriptorCmd(false, (ushort)m_LightmanagerDescriptorID, m_LightManagerEntryNr, typeof(Byte),
                    entry);
                return;
            }
            ((MTBCtrlCan29Device)m_Device).WriteDescriptorCmd(false, (ushort)m_LightmanagerDescriptorID, m_LightManagerFix3200KEntryNr, typeof(Byte),
                (byte)((mode == MTBLightManagerModes.MTBFix5000KSafeMode) ? 1 : 0));
        }

        /// <summary>
        /// From version 0.807, entry values 0 and 1 both read as Fix3200K and 2 as LEDFix6500K; any
        /// other value returns MTBClassic. Older stands read the 3200K entry, where 1 means
        /// Fix5000K.
        /// </summary>
        protected override MTBLightManagerModes ReadLightManagerMode()
        {
            MTBLightManagerModes lightMode = MTBLightManagerModes.MTBClassic;
            if (m_Device.ApplicationVersion >= 0.807f)
            {
                byte entry = (byte)((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(false, (ushort)m_LightmanagerDescriptorID, m_LightManagerEntryNr, typeof(Byte));
                switch (entry)
                {
                    case 0x00:
                        lightMode = MTBLightManagerModes.MTBFix3200KSafeMode;
                        break;
                    case 0x01:
                        lightMode = MTBLightManagerModes.MTBFix3200KSafeMode;
                        break;
                    case 0x02:
                        lightMode = MTBLightManagerModes.MTBLEDFix6500KSafeMode;
                        break;
                }
                return lightMode;
            }

            lightMode = ((byte)((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(false, (ushort)m_LightmanagerDescriptorID,
                m_LightManagerFix3200KEntryNr, typeof(Byte)) == 1) ? MTBLightManagerModes.MTBFix5000KSafeMode :
                MTBLightManagerModes.MTBFix3200KSafeMode;
            return lightMode;
        }

        /// <summary>
        /// Temporary Off shuts down the illumination devices. Also this turns the entry
        /// "LightManager & Illumination & Modes & Temporary On/Off"off. The entry turns back on when
        /// the lightmanager is turned off (stand power save mode). The lightmanager must be turned
        /// back on by a command before the entry can be turned on.
        /// </summary>
        protected override void SetLightManagerTemporaryOnOffCmd(MTBOnOff onOff)
        {
            // turning the temporary lightmanager on/off
            if (m_Device.ApplicationVersion >= 0.807f)
            {
                // From version 0.807, off writes 0. On writes 1 or 2 according to the cached
                // m_LightManagerMode, and any other cached mode writes 0, the same as off. Older
                // stands write 1 or 0 to the same entry.
                byte mode = 0;
                if (onOff != MTBOnOff.MTBOff)
                {
                    switch (m_LightManagerMode)
                    {
                        case MTBLightManagerModes.MTBFix3200KSafeMode:
                            mode = 1;
                            break;
                        case MTBLightManagerModes.MTBLEDFix6500KSafeMode:
                            mode = 2;
                            break;
                    }
                }
                ((MTBCtrlCan29Device)m_Device).WriteDescriptorCmd(false, (ushort)m_LightmanagerDescriptorID, m_LightManagerEntryNr, typeof(Byte),
                    mode);
                return;
            }
            ((MTBCtrlCan29Device)m_Device).WriteDescriptorCmd(false, (ushort)m_LightmanagerDescriptorID, m_LightManagerEntryNr, typeof(Byte),
                (byte)((onOff == MTBOnOff.MTBOff) ? 0 : 1));
        }

        protected override MTBOnOff ReadLightManagerTemporaryOnOff()
        {
            MTBOnOff onOff = MTBOnOff.MTBOff;
            // The entry is read once and interpreted by version. On newer stands 1 means on with
            // Fix3200K, 2 means on with LEDFix6500K, and anything else means off with Fix3200K.
            // This method also raises the mode event and updates the cached mode as a side effect.
            object readValue = ((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(false, (ushort)m_LightmanagerDescriptorID, m_LightManagerEntryNr, typeof(Byte));
            if (m_Device.ApplicationVersion >= 0.807f)
            {
                MTBLightManagerModes lightMode = MTBLightManagerModes.MTBFix3200KSafeMode;
                switch ((byte)readValue)
                {
                    case 1:
                        onOff = MTBOnOff.MTBOn;
                        lightMode = MTBLightManagerModes.MTBFix3200KSafeMode;
                        break;
                    case 2:
                        onOff = MTBOnOff.MTBOn;
                        lightMode = MTBLightManagerModes.MTBLEDFix6500KSafeMode;
                        break;
                }
                OnMTBLightManagerModeChangedEvent(lightMode);
                m_LightManagerMode = lightMode;
            }
            else
            {
                // On stands below 0.807 only an entry value of exactly 1 means on, and the light
                // mode is not touched.
                onOff = ((byte)readValue == 1) ? MTBOnOff.MTBOn : MTBOnOff.MTBOff;
            }
            return onOff;
        }

        /// <summary>
        /// Writes 0 for off and 1 for on to the dazzle protection entry of the light manager
        /// descriptor.
        /// </summary>
        protected override void SetDazzleProtectionOnOffCmd(MTBOnOff onOff)
        {
            ((MTBCtrlCan29Device)m_Device).WriteDescriptorCmd(false, (ushort)m_LightmanagerDescriptorID, m_DazzleProtectionEntryNr, typeof(Byte),
                (byte)((onOff == MTBOnOff.MTBOff) ? 0 : 1));
        }

        /// <summary>
        /// Only a read-back value of 1 means on.
        /// </summary>
        protected override MTBOnOff ReadDazzleProtectionOnOff()
        {
            if ((byte)((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(false, (ushort)m_LightmanagerDescriptorID, m_DazzleProtectionEntryNr, typeof(Byte)) != 1)
            {
                return MTBOnOff.MTBOff;
            }
            return MTBOnOff.MTBOn;
        }

        #endregion // light manager

        #endregion // features and parameters
        #region IDisposable

        /// <summary>
        /// One logger is shared by all instances, named after this class.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);           // Logger for this class

        /// <summary>
        /// The safety poll timer is disposed if it was created, and any exception during that is
        /// swallowed. The finally block ensures the base Dispose always runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("Dispose");
                }

                if (m_SafetyTimer != null)
                {
                    m_SafetyTimer.Dispose();
                }
            }
            catch
            {
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
        #endregion IDisposable
    }
}
