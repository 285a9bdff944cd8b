/*
 * Base class for the stand-wide manager component, with on/off corrections, contrast and light
 * manager modes, key functions and laser safety. Each public setter calls CheckControlAccess and
 * then a protected virtual ...Cmd hook, which does nothing here. Each getter returns a cached
 * field; when the component is not monitoring, it first refreshes that field from a virtual
 * Read... hook, which here just returns the field. So in this base class a getter keeps returning
 * the field's initial value until a derived class overrides the hooks or assigns the fields. Setup
 * runs in three steps: InitFromXML reads the flags and key count, Init looks up the focus
 * component, and InitFromHardware calls the creation hooks.
 */
#region using

using System;
using System.Collections;
using System.Xml;

using ZENLELIO.MTB.Api;

#endregion // using

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Base of the microscope manager: stand-wide features (parfocal/parcentral correction,
    /// load/work coupling, contrast and light manager, key functions, laser safety). Each feature
    /// has one public entry that checks access and locking, calls the protected hook of the
    /// driver and keeps the cached value; the driver raises the events through the OnMTB...
    /// methods and updates the caches from the stand's messages.
    /// </summary>
    public class MTBCtrlMicroscopeManager : MTBCtrlComponent
    {
        #region members

        // features, from the configuration (one element per flag, <HasX refid="1"/>)
        protected bool m_HasParfocalCorrection;
        /// <summary>
        /// Like m_HasParfocalCorrection, each flag stays false after construction unless
        /// InitFromXML finds its element; the setters and getters below never check these flags.
        /// </summary>
        protected bool m_HasDazzleProtection;
        protected bool m_HasLightManagerTemporaryOnOff;
        protected bool m_HasLoadWorkCoupling;
        protected bool m_HasParcentralCorrection;
        protected bool m_HasParcentralCorrectionSilentMode;
        protected bool m_HasObjectiveCorrFocusCorrection;
        protected bool m_HasLabeling;

        // cached states
        protected MTBOnOff m_ParfocalCorrectionOnOff = MTBOnOff.Off;
        /// <summary>
        /// Each On/Off field below is the cache behind one Get... method; no Set... method in this
        /// class writes to it, so the new state must come from a Read hook or a derived class.
        /// </summary>
        protected MTBOnOff m_LoadWorkCouplingOnOff = MTBOnOff.Off;
        protected MTBOnOff m_ParcentralCorrectionOnOff = MTBOnOff.Off;
        protected MTBOnOff m_ParcentralCorrectionSilentModeOnOff = MTBOnOff.Off;
        protected MTBOnOff m_ObjectiveCorrFocusCorrectionOnOff = MTBOnOff.Off;
        protected MTBOnOff m_DazzleProtectionOnOff = MTBOnOff.Off;
        protected MTBOnOff m_LightManagerTemporaryOnOff = MTBOnOff.Off;
        /// <summary>
        /// The plural and singular fields are separate caches: m_ContrastManagerModes is refreshed
        /// only by ReadContrastManagerModes and m_ContrastManagerMode only by
        /// ReadContrastManagerMode; SetContrastManagerMode writes neither.
        /// </summary>
        protected MTBContrastManagerModes m_ContrastManagerModes = MTBContrastManagerModes.MTBManual;
        protected MTBContrastManagerModes m_ContrastManagerMode = MTBContrastManagerModes.MTBManual;
        /// <summary>
        /// The same split applies to contrast methods: GetContrastManagerContrastMethods and
        /// GetContrastManagerContrastMethod read different fields through different hooks.
        /// </summary>
        protected MTBContrastManagerContrastMethods m_ContrastManagerContrastMethods = MTBContrastManagerContrastMethods.Off;
        protected MTBContrastManagerContrastMethods m_ContrastManagerContrastMethod = MTBContrastManagerContrastMethods.Off;
        /// <summary>
        /// GetLightManagerModes returns this field with no Read hook, so it stays MTBClassic unless
        /// a derived class assigns it.
        /// </summary>
        protected MTBLightManagerModes m_LightManagerModes = MTBLightManagerModes.MTBClassic;
        protected MTBLightManagerModes m_LightManagerMode = MTBLightManagerModes.MTBClassic;
        /// <summary>
        /// No public setter exists; LaserSafety returns this cache, and ReadLaserSafety is never
        /// called from this class.
        /// </summary>
        protected MTBLaserSafety m_LaserSafety = MTBLaserSafety.MTB_SAFETY_DEACTIVATED;

        // key functions
        protected int m_KeyCount;
        /// <summary>
        /// Holds one string per key; InitFromXML replaces it with m_KeyCount empty strings, so the
        /// valid indexes are 0 to m_KeyCount-1, which every key method checks before touching the
        /// list.
        /// </summary>
        protected ArrayList m_KeyLabels = new ArrayList();

        /// <summary>
        /// Set in Init by name lookup; it stays null when no component is found or when the one
        /// found does not implement IMTBFocus.
        /// </summary>
        protected IMTBFocus m_Focus;
        /// <summary>
        /// Null unless an override of CreateParfocalParcentralValues assigns it, which
        /// InitFromHardware only triggers when parfocal correction is configured.
        /// </summary>
        protected MTBParfocalParcentralValues m_ParfocalParcentralValues;
        protected MTBObjectiveProtection m_ObjectiveProtection;

        #endregion // members

        #region constructor

        /// <summary>
        /// Only forwards the device; the flags, key count and caches keep their field defaults
        /// until InitFromXML and the later init steps run.
        /// </summary>
        public MTBCtrlMicroscopeManager(MTBCtrlDevice device)
            : base(device)
        {
        }

        #endregion // constructor

        #region events

        /// <summary>
        /// None of these events is raised anywhere in this class; subscribers only hear from one
        /// when a derived class calls the matching protected OnMTB... method.
        /// </summary>
        public event MTBLaserSafetyChangedHandler MTBLaserSafetyChangedEvent;
        public event MTBOnOffChangedHandler MTBParfocalCorrectionChangedEvent;
        public event MTBOnOffChangedHandler MTBLoadWorkCouplingOnOffChangedEvent;
        public event MTBOnOffChangedHandler MTBParcentralCorrectionOnOffChangedEvent;
        public event MTBOnOffChangedHandler MTBParcentralCorrectionSilentModeOnOffChangedEvent;
        public event MTBOnOffChangedHandler MTBObjectiveCorrFocusCorrectionChangedEvent;
        public event MTBOnOffChangedHandler MTBDazzleProtectionOnOffChangedEvent;
        public event MTBOnOffChangedHandler MTBLightManagerTemporaryOnOffChangedEvent;
        public event MTBContrastManagerModeChangedHandler MTBContrastManagerModeChangedEvent;
        /// <summary>
        /// This event and MTBContrastManagerContrastMethodChangedEvent share one handler type but
        /// are raised by different helpers, so subscribers must pick the plural or the singular one
        /// on purpose.
        /// </summary>
        public event MTBContrastManagerContrastMethodsChangedHandler MTBContrastManagerContrastMethodsChangedEvent;
        public event MTBContrastManagerContrastMethodsChangedHandler MTBContrastManagerContrastMethodChangedEvent;
        public event MTBLightManagerModeChangedHandler MTBLightManagerModeChangedEvent;
        public event MTBKeyFunctionsLabelChangedHandler MTBKeyFunctionsLabelChangedEvent;
        public event MTBKeyFunctionsExecuteHandler MTBKeyFunctionsExecuteEvent;

        /// <summary>
        /// Like every OnMTB... helper below, this only forwards its argument to RaiseEvent; the
        /// matching cache, here m_LaserSafety, is not updated, so the caller must store the new
        /// value itself.
        /// </summary>
        protected void OnMTBLaserSafetyChanged(MTBLaserSafety laserSafety)
        {
            RaiseEvent(MTBLaserSafetyChangedEvent, laserSafety);
        }

        protected void OnMTBParfocalCorrectionChangedEvent(MTBOnOff onOff)
        {
            RaiseEvent(MTBParfocalCorrectionChangedEvent, onOff);
        }

        protected void OnMTBLoadWorkCouplingOnOffChanged(MTBOnOff onOff)
        {
            RaiseEvent(MTBLoadWorkCouplingOnOffChangedEvent, onOff);
        }

        protected void OnMTBParcentralCorrectionOnOffChangedEvent(MTBOnOff onOff)
        {
            RaiseEvent(MTBParcentralCorrectionOnOffChangedEvent, onOff);
        }

        protected void OnMTBParcentralCorrectionSilentModeOnOffChangedEvent(MTBOnOff onOff)
        {
            RaiseEvent(MTBParcentralCorrectionSilentModeOnOffChangedEvent, onOff);
        }

        protected void OnMTBObjectiveCorrFocusCorrectionChangedEvent(MTBOnOff onOff)
        {
            RaiseEvent(MTBObjectiveCorrFocusCorrectionChangedEvent, onOff);
        }

        protected void OnMTBDazzleProtectionOnOffChangedEvent(MTBOnOff onOff)
        {
            RaiseEvent(MTBDazzleProtectionOnOffChangedEvent, onOff);
        }

        protected void OnMTBLightManagerTemporaryOnOffChangedEvent(MTBOnOff onOff)
        {
            RaiseEvent(MTBLightManagerTemporaryOnOffChangedEvent, onOff);
        }

        protected void OnMTBContrastManagerModeChangedEvent(MTBContrastManagerModes mode)
        {
            RaiseEvent(MTBContrastManagerModeChangedEvent, mode);
        }

        protected void OnMTBContrastManagerContrastMethodsChangedEvent(MTBContrastManagerContrastMethods methods)
        {
            RaiseEvent(MTBContrastManagerContrastMethodsChangedEvent, methods);
        }

        protected void OnMTBContrastManagerContrastMethodChangedEvent(MTBContrastManagerContrastMethods method)
        {
            RaiseEvent(MTBContrastManagerContrastMethodChangedEvent, method);
        }

        protected void OnMTBLightManagerModeChangedEvent(MTBLightManagerModes mode)
        {
            RaiseEvent(MTBLightManagerModeChangedEvent, mode);
        }

        /// <summary>
        /// Passes the index and the label to subscribers, but m_KeyLabels is left unchanged.
        /// </summary>
        protected void OnMTBKeyFunctionsLabelChangedEvent(int keyIndex, string label)
        {
            RaiseEvent(MTBKeyFunctionsLabelChangedEvent, keyIndex, label);
        }

        /// <summary>
        /// Reports a key execution by index only; this helper does no range check against
        /// m_KeyCount.
        /// </summary>
        protected void OnMTBKeyFunctionsExecuteEvent(int keyIndex)
        {
            RaiseEvent(MTBKeyFunctionsExecuteEvent, keyIndex);
        }

        #endregion // events

        #region initialization

        /// <summary>
        /// Reads the feature flags (&lt;HasParfocalCorrection refid="1"/&gt; ...) and the key count
        /// (&lt;KeyCount refid="10"/&gt;). A flag that is not configured keeps the value the
        /// constructor set.
        /// </summary>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            // The base reading runs first; the comparison at the end of this method can only set
            // ConfigurationHasChanged to true, never clear it.
            base.InitFromXML(node, toCompare);

            // ReadFlag keeps the current value when the element is absent, so a feature that is
            // not mentioned in the XML keeps the constructor default of false.
            m_HasParfocalCorrection = ReadFlag(node, "HasParfocalCorrection", m_HasParfocalCorrection);
            m_HasDazzleProtection = ReadFlag(node, "HasDazzleProtection", m_HasDazzleProtection);
            m_HasLightManagerTemporaryOnOff = ReadFlag(node, "HasLightManagerTemporaryOnOff", m_HasLightManagerTemporaryOnOff);
            m_HasLoadWorkCoupling = ReadFlag(node, "HasLoadWorkCoupling", m_HasLoadWorkCoupling);
            m_HasParcentralCorrection = ReadFlag(node, "HasParcentralCorrection", m_HasParcentralCorrection);
            m_HasParcentralCorrectionSilentMode = ReadFlag(node, "HasParcentralCorrectionSilentMode", m_HasParcentralCorrectionSilentMode);
            m_HasObjectiveCorrFocusCorrection = ReadFlag(node, "HasObjectiveCorrFocusCorrection", m_HasObjectiveCorrFocusCorrection);
            m_HasLabeling = ReadFlag(node, "HasLabeling", m_HasLabeling);

            // If KeyCount is missing, the current count is kept; a negative count gives an empty
            // list, because the loop does not run, and then every key index is out of range.
            m_KeyCount = ReadXmlInt(node, "KeyCount", m_KeyCount);
            // Rebuilding the list drops any labels read earlier; for example, KeyCount 3 gives
            // three empty strings at indexes 0, 1 and 2.
            m_KeyLabels = new ArrayList();
            for (int i = 0; i < m_KeyCount; i++)
            {
                m_KeyLabels.Add(string.Empty);
            }

            // The comparison is skipped when there is no previous configuration, or when a change
            // has already been detected.
            if (toCompare == null || ConfigurationHasChanged)
            {
                return;
            }
            // The direct cast throws InvalidCastException if the previous configuration object is
            // of another type.
            MTBCtrlMicroscopeManager other = (MTBCtrlMicroscopeManager)toCompare;
            // Only the eight flags and the key count are compared; the key labels are not, because
            // they are rebuilt as empty strings in any case.
            if (m_HasParfocalCorrection != other.m_HasParfocalCorrection
                || m_HasDazzleProtection != other.m_HasDazzleProtection
                || m_HasLightManagerTemporaryOnOff != other.m_HasLightManagerTemporaryOnOff
                || m_HasLoadWorkCoupling != other.m_HasLoadWorkCoupling
                || m_HasParcentralCorrection != other.m_HasParcentralCorrection
                || m_HasParcentralCorrectionSilentMode != other.m_HasParcentralCorrectionSilentMode
                || m_HasObjectiveCorrFocusCorrection != other.m_HasObjectiveCorrFocusCorrection
                || m_HasLabeling != other.m_HasLabeling
                || m_KeyCount != other.m_KeyCount)
            {
                ConfigurationHasChanged = true;
            }
        }

        /// <summary>
        /// Presence is decided by ReadXmlRefid returning non-null; only then is the value read with
        /// ReadXmlBool. For example, an absent HasLabeling keeps the default passed in, while a
        /// present one yields whatever ReadXmlBool returns for it.
        /// </summary>
        private static bool ReadFlag(XmlNode node, string name, bool defaultValue)
        {
            return (ReadXmlRefid(node, name) == null) ? defaultValue : ReadXmlBool(node, name);
        }

        public override void Init()
        {
            base.Init();

            // The "as" cast yields null instead of throwing when the component does not implement
            // IMTBFocus, so callers of m_Focus must expect null.
            m_Focus = m_Device.Root.GetComponentFullConfig("MTBFocus") as IMTBFocus;
        }

        /// <summary>
        /// Creates the parfocal/parcentral values when parfocal correction is configured and asks
        /// the driver for the objective protection (the driver decides by firmware version).
        /// </summary>
        public override bool InitFromHardware()
        {
            // The base result is what this method returns; the bool results of both creation hooks
            // are ignored.
            bool result = base.InitFromHardware();

            if (m_HasParfocalCorrection)
            {
                // Without parfocal correction, this is skipped and ParfocalParcentralValues stays
                // null.
                CreateParfocalParcentralValues();
            }
            // This runs on every call regardless of the flags; in this class it only returns
            // false, so ObjectiveProtection stays null unless an override assigns it.
            CreateObjectiveProtection();

            return result;
        }

        #endregion // initialization

        #region stand access

        /// <summary>
        /// Send-read to the stand node through the device's port.
        /// </summary>
        public bool SendReadMessage(short cmdClass, short cmdNr, short cmdSubNr, object data, out object result, int timeout = 0)
        {
            // The cast throws InvalidCastException when the device is not an MTBCtrlCanPortDevice.
            // The message goes to the device's CanNodeAddress under SystemClass, carries the
            // caller's command class, number and sub-number, and uses the device's CanProcID and
            // the given timeout.
            MTBCtrlCanPortDevice device = (MTBCtrlCanPortDevice)m_Device;
            return device.CanPort.SendReadCan29Msg((short)device.CanNodeAddress, (short)MTBMessageCommandClass.SystemClass,
                cmdClass, cmdNr, cmdSubNr, data, out result, device.CanProcID, timeout);
        }

        #endregion // stand access

        #region features and parameters

        /// <summary>
        /// This is the only configuration flag with a public property; the other flags are visible
        /// only to derived classes.
        /// </summary>
        public bool HasParcentralCorrection
        {
            get { return m_HasParcentralCorrection; }
        }

        public MTBLaserSafety LaserSafety
        {
            get { return m_LaserSafety; }
        }

        // will be called if parfocal correction is available
        protected virtual bool CreateParfocalParcentralValues()
        {
            // An override is expected to assign m_ParfocalParcentralValues; the base leaves it
            // null and returns false.
            return false;
        }

        // will be called to create the objective protection if the stand has it
        protected virtual bool CreateObjectiveProtection()
        {
            return false;
        }

        /// <summary>
        /// This is null until CreateParfocalParcentralValues assigns it, so callers must check it
        /// before use.
        /// </summary>
        public MTBParfocalParcentralValues ParfocalParcentralValues
        {
            get { return m_ParfocalParcentralValues; }
        }

        public MTBObjectiveProtection ObjectiveProtection
        {
            get { return m_ObjectiveProtection; }
        }

        #region parfocal correction

        /// <summary>
        /// Unlike the lamp setters, this takes no mode or timeout and returns nothing; success
        /// cannot be seen here, and the cache is not updated.
        /// </summary>
        public void SetParfocalCorrectionOnOff(string clientID, MTBOnOff onOff)
        {
            CheckControlAccess(clientID);
            SetParfocalCorrectionOnOffCmd(onOff);
        }

        /// <summary>
        /// While monitoring, the cache is returned as is. Otherwise, the Read hook refreshes it
        /// first; in this base class that hook returns the cache, so the result stays Off unless a
        /// derived class changes it.
        /// </summary>
        public MTBOnOff GetParfocalCorrectionOnOff()
        {
            if (!IsMonitoring)
            {
                m_ParfocalCorrectionOnOff = ReadParfocalCorrectionOnOff();
            }
            return m_ParfocalCorrectionOnOff;
        }

        protected virtual void SetParfocalCorrectionOnOffCmd(MTBOnOff onOff)
        {
        }

        protected virtual MTBOnOff ReadParfocalCorrectionOnOff()
        {
            return m_ParfocalCorrectionOnOff;
        }

        #endregion // parfocal correction
        #region load work coupling

        public void SetLoadWorkCouplingOnOff(string clientID, MTBOnOff onOff)
        {
            CheckControlAccess(clientID);
            SetLoadWorkCouplingOnOffCmd(onOff);
        }

        /// <summary>
        /// This follows the same monitoring rule as GetParfocalCorrectionOnOff: the Read hook runs
        /// only when not monitoring.
        /// </summary>
        public MTBOnOff GetLoadWorkCouplingOnOff()
        {
            if (!IsMonitoring)
            {
                m_LoadWorkCouplingOnOff = ReadLoadWorkCouplingOnOff();
            }
            return m_LoadWorkCouplingOnOff;
        }

        protected virtual void SetLoadWorkCouplingOnOffCmd(MTBOnOff onOff)
        {
        }

        protected virtual MTBOnOff ReadLoadWorkCouplingOnOff()
        {
            return m_LoadWorkCouplingOnOff;
        }

        #endregion // load work coupling
        #region parcentral correction

        public void SetParcentralCorrectionOnOff(string clientID, MTBOnOff onOff)
        {
            CheckControlAccess(clientID);
            SetParcentralCorrectionOnOffCmd(onOff);
        }

        public MTBOnOff GetParcentralCorrectionOnOff()
        {
            if (!IsMonitoring)
            {
                m_ParcentralCorrectionOnOff = ReadParcentralCorrectionOnOff();
            }
            return m_ParcentralCorrectionOnOff;
        }

        /// <summary>
        /// Silent mode has its own access check, hook and cache; setting it neither reads nor
        /// changes the parcentral correction state.
        /// </summary>
        public void SetParcentralCorrectionSilentModeOnOff(string clientID, MTBOnOff onOff)
        {
            CheckControlAccess(clientID);
            SetParcentralCorrectionSilentModeOnOffCmd(onOff);
        }

        public MTBOnOff GetParcentralCorrectionSilentModeOnOff()
        {
            if (!IsMonitoring)
            {
                m_ParcentralCorrectionSilentModeOnOff = ReadParcentralCorrectionSilentModeOnOff();
            }
            return m_ParcentralCorrectionSilentModeOnOff;
        }

        protected virtual void SetParcentralCorrectionOnOffCmd(MTBOnOff onOff)
        {
        }

        protected virtual MTBOnOff ReadParcentralCorrectionOnOff()
        {
            return m_ParcentralCorrectionOnOff;
        }

        protected virtual void SetParcentralCorrectionSilentModeOnOffCmd(MTBOnOff onOff)
        {
        }

        protected virtual MTBOnOff ReadParcentralCorrectionSilentModeOnOff()
        {
            return m_ParcentralCorrectionSilentModeOnOff;
        }

        #endregion // parcentral correction
        #region objective correction focus correction

        public void SetObjectiveCorrFocusCorrectionOnOff(string clientID, MTBOnOff onOff)
        {
            CheckControlAccess(clientID);
            SetObjectiveCorrFocusCorrectionOnOffCmd(onOff);
        }

        public MTBOnOff GetObjectiveCorrFocusCorrectionOnOff()
        {
            if (!IsMonitoring)
            {
                m_ObjectiveCorrFocusCorrectionOnOff = ReadObjectiveCorrFocusCorrectionOnOff();
            }
            return m_ObjectiveCorrFocusCorrectionOnOff;
        }

        protected virtual void SetObjectiveCorrFocusCorrectionOnOffCmd(MTBOnOff onOff)
        {
        }

        protected virtual MTBOnOff ReadObjectiveCorrFocusCorrectionOnOff()
        {
            return m_ObjectiveCorrFocusCorrectionOnOff;
        }

        /// <summary>
        /// The base answers false for every changer position, including invalid ones.
        /// </summary>
        public virtual bool ObjectiveCorrFocusCorrectionAllowed(int objChangerPosition)
        {
            return false;
        }

        #endregion // objective correction focus correction
        #region laser safety

        /// <summary>
        /// This is not used by LaserSafety or by any other member of this class.
        /// </summary>
        protected virtual MTBLaserSafety ReadLaserSafety()
        {
            return m_LaserSafety;
        }

        #endregion // laser safety
        #region key functions

        /// <summary>
        /// The index is checked before access, so a bad index throws ArgumentOutOfRangeException
        /// even for a client without control access. With KeyCount 4, indexes 0 to 3 pass and index
        /// 4 throws.
        /// </summary>
        public void SetKeyLabel(string clientID, int keyIndex, string label)
        {
            if (keyIndex < 0 || keyIndex >= m_KeyCount) throw new ArgumentOutOfRangeException("keyIndex");
            CheckControlAccess(clientID);
            SetKeyLabelCmd(keyIndex, label);
        }

        public string GetKeyLabel(int keyIndex)
        {
            if (keyIndex < 0 || keyIndex >= m_KeyCount) throw new ArgumentOutOfRangeException("keyIndex");
            // When not monitoring, the stored label is overwritten by ReadKeyLabel. The base hook
            // returns the stored entry, so before any override the result is the empty string set
            // in InitFromXML.
            if (!IsMonitoring)
            {
                m_KeyLabels[keyIndex] = ReadKeyLabel(keyIndex);
            }
            return (string)m_KeyLabels[keyIndex];
        }

        /// <summary>
        /// The range check comes first, then the access check, then the hook; in this class the
        /// hook always returns false.
        /// </summary>
        public bool ExecuteVirtualKey(string clientID, int keyIndex, MTBCmdSetModes mode, int timeout)
        {
            if (keyIndex < 0 || keyIndex >= m_KeyCount) throw new ArgumentOutOfRangeException("keyIndex");
            CheckControlAccess(clientID);
            return ExecuteVirtualKeyCmd(keyIndex, mode, timeout);
        }

        /// <summary>
        /// Being public, this hook and ExecuteVirtualKeyCmd can be called directly, which skips
        /// both the index check and CheckControlAccess.
        /// </summary>
        public virtual void SetKeyLabelCmd(int keyIndex, string label)
        {
        }

        /// <summary>
        /// This indexes m_KeyLabels without a range check of its own, and relies on GetKeyLabel
        /// having checked keyIndex.
        /// </summary>
        protected virtual string ReadKeyLabel(int keyIndex)
        {
            return (string)m_KeyLabels[keyIndex];
        }

        public virtual bool ExecuteVirtualKeyCmd(int keyIndex, MTBCmdSetModes mode, int timeout)
        {
            return false;
        }

        #endregion // key functions
        #region contrast manager

        /// <summary>
        /// The same monitoring rule as the other getters applies, but through
        /// ReadContrastManagerModes, which refreshes only the plural cache.
        /// </summary>
        public MTBContrastManagerModes GetContrastManagerModes()
        {
            if (!IsMonitoring)
            {
                m_ContrastManagerModes = ReadContrastManagerModes();
            }
            return m_ContrastManagerModes;
        }

        /// <summary>
        /// This sends through the hook only; GetContrastManagerMode shows the new mode once a Read
        /// hook or a derived class updates m_ContrastManagerMode.
        /// </summary>
        public void SetContrastManagerMode(string clientID, MTBContrastManagerModes mode)
        {
            CheckControlAccess(clientID);
            SetContrastManagerModeCmd(mode);
        }

        public MTBContrastManagerModes GetContrastManagerMode()
        {
            if (!IsMonitoring)
            {
                m_ContrastManagerMode = ReadContrastManagerMode();
            }
            return m_ContrastManagerMode;
        }

        public MTBContrastManagerContrastMethods GetContrastManagerContrastMethods()
        {
            if (!IsMonitoring)
            {
                m_ContrastManagerContrastMethods = ReadContrastManagerContrastMethods();
            }
            return m_ContrastManagerContrastMethods;
        }

        /// <summary>
        /// This writes neither contrast method cache; the result shows up through
        /// GetContrastManagerContrastMethod only after the Read hook or a derived class updates it.
        /// </summary>
        public void SetContrastManagerContrastMethod(string clientID, MTBContrastManagerContrastMethods method)
        {
            CheckControlAccess(clientID);
            SetContrastManagerContrastMethodCmd(method);
        }

        public MTBContrastManagerContrastMethods GetContrastManagerContrastMethod()
        {
            if (!IsMonitoring)
            {
                m_ContrastManagerContrastMethod = ReadContrastManagerContrastMethod();
            }
            return m_ContrastManagerContrastMethod;
        }

        protected virtual MTBContrastManagerModes ReadContrastManagerModes()
        {
            return m_ContrastManagerModes;
        }

        protected virtual void SetContrastManagerModeCmd(MTBContrastManagerModes mode)
        {
        }

        protected virtual MTBContrastManagerModes ReadContrastManagerMode()
        {
            return m_ContrastManagerMode;
        }

        protected virtual MTBContrastManagerContrastMethods ReadContrastManagerContrastMethods()
        {
            return m_ContrastManagerContrastMethods;
        }

        protected virtual void SetContrastManagerContrastMethodCmd(MTBContrastManagerContrastMethods method)
        {
        }

        protected virtual MTBContrastManagerContrastMethods ReadContrastManagerContrastMethod()
        {
            return m_ContrastManagerContrastMethod;
        }

        #endregion // contrast manager
        #region light manager

        /// <summary>
        /// With no Read hook and no monitoring check, this returns the same value whether or not
        /// the component is monitoring.
        /// </summary>
        public MTBLightManagerModes GetLightManagerModes()
        {
            return m_LightManagerModes;
        }

        public void SetLightManagerMode(string clientID, MTBLightManagerModes mode)
        {
            CheckControlAccess(clientID);
            SetLightManagerModeCmd(mode);
        }

        /// <summary>
        /// Unlike GetLightManagerModes, this refreshes through ReadLightManagerMode when not
        /// monitoring.
        /// </summary>
        public MTBLightManagerModes GetLightManagerMode()
        {
            if (!IsMonitoring)
            {
                m_LightManagerMode = ReadLightManagerMode();
            }
            return m_LightManagerMode;
        }

        public void SetLightManagerTemporaryOnOff(string clientID, MTBOnOff onOff)
        {
            CheckControlAccess(clientID);
            SetLightManagerTemporaryOnOffCmd(onOff);
        }

        public MTBOnOff GetLightManagerTemporaryOnOff()
        {
            if (!IsMonitoring)
            {
                m_LightManagerTemporaryOnOff = ReadLightManagerTemporaryOnOff();
            }
            return m_LightManagerTemporaryOnOff;
        }

        /// <summary>
        /// Dazzle protection is handled in the light manager region, but it has its own flag,
        /// cache, hook and event.
        /// </summary>
        public void SetDazzleProtectionOnOff(string clientID, MTBOnOff onOff)
        {
            CheckControlAccess(clientID);
            SetDazzleProtectionOnOffCmd(onOff);
        }

        public MTBOnOff GetDazzleProtectionOnOff()
        {
            if (!IsMonitoring)
            {
                m_DazzleProtectionOnOff = ReadDazzleProtectionOnOff();
            }
            return m_DazzleProtectionOnOff;
        }

        /// <summary>
        /// An empty body means every light manager setter silently does nothing until a derived
        /// class overrides these hooks.
        /// </summary>
        protected virtual void SetLightManagerModeCmd(MTBLightManagerModes mode)
        {
        }

        protected virtual MTBLightManagerModes ReadLightManagerMode()
        {
            return m_LightManagerMode;
        }

        protected virtual void SetLightManagerTemporaryOnOffCmd(MTBOnOff onOff)
        {
        }

        protected virtual MTBOnOff ReadLightManagerTemporaryOnOff()
        {
            return m_LightManagerTemporaryOnOff;
        }

        protected virtual void SetDazzleProtectionOnOffCmd(MTBOnOff onOff)
        {
        }

        protected virtual MTBOnOff ReadDazzleProtectionOnOff()
        {
            return m_DazzleProtectionOnOff;
        }

        #endregion // light manager

        #endregion // features and parameters
    }
}
