using System;
using System.Xml;
using log4net;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Base of the device that carries the components: firmware version, simulation, busy
    /// updates and descriptor write sessions.
    /// </summary>
    public class MTBCtrlDevice : MTBCtrlBase
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        protected MTBCtrlRoot m_Root;
        protected float m_ApplicationVersion = 0;
        protected bool m_Simulated = false;
        protected object m_SimulationDevice = null;
        protected string m_WriteSessionClientID = null;

        public MTBCtrlDevice(MTBCtrlRoot root)
        {
            m_Root = root;
        }

        #region properties
        public MTBCtrlRoot Root
        {
            get { return m_Root; }
        }

        /// <summary>
        /// Stand firmware as major.minor, 0 when unknown.
        /// </summary>
        public float ApplicationVersion
        {
            get { return m_ApplicationVersion; }
        }

        public bool Simulated
        {
            get { return m_Simulated; }
        }

        /// <summary>
        /// The simulated stand when Simulated, else null.
        /// </summary>
        public object SimulationDevice
        {
            get { return m_SimulationDevice; }
        }
        #endregion

        #region initialization
        /// <summary>
        /// Reads name, Accessibility and Simulated (flag, default false).
        /// </summary>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            m_Accessibility = ReadXmlEnum<MTBAccessibility>(node, "Accessibility", m_Accessibility);
            m_Simulated = ReadXmlBool(node, "Simulated");
        }

        /// <summary>
        /// Connects the device to its hardware; called by the root after InitFromXML.
        /// </summary>
        internal virtual void Connect()
        {
        }
        #endregion

        #region components
        /// <summary>
        /// Sets the busy state of the component with that ID (through its IsBusyState setter) and
        /// raises its busy event when IsBusy changed.
        /// </summary>
        public void UpdateComponentIsBusy(string componentID, BusyState state)
        {
            foreach (MTBCtrlComponent component in m_Root.Components)
            {
                if (component.ID != componentID)
                    continue;
                bool wasBusy = component.IsBusy;
                component.IsBusyState = state;
                if (wasBusy != component.IsBusy)
                    component.OnMTBBusyChanged(component.IsBusy);
                return;
            }
        }

        public MTBCtrlComponent GetComponentFullConfig(string componentName)
        {
            return m_Root.GetComponentFullConfig(componentName);
        }
        #endregion

        #region info
        public virtual string GetSerialNumber()
        {
            return string.Empty;
        }

        public virtual string GetGeneralInfoXML()
        {
            return string.Empty;
        }

        public virtual string GetComponentInfoXML()
        {
            return string.Empty;
        }
        #endregion

        #region descriptor write session
        public void BeginWriteSession(string clientID)
        {
            if (log.IsDebugEnabled)
                log.Debug("BeginWriteSession " + clientID);
            m_WriteSessionClientID = clientID;
        }

        /// <summary>
        /// Writes one descriptor entry, typed by the value's type.
        /// </summary>
        public void WriteDescriptor(string clientID, bool option, ushort descriptor, byte entry, object value)
        {
            WriteDescriptorValue(option, descriptor, entry, value);
        }

        public void EndWriteSession(string clientID)
        {
            if (log.IsDebugEnabled)
                log.Debug("EndWriteSession " + clientID);
            m_WriteSessionClientID = null;
        }

        /// <summary>
        /// Sends one descriptor write; the CAN29 device implements it.
        /// </summary>
        protected virtual void WriteDescriptorValue(bool option, ushort descriptor, byte entry, object value)
        {
        }
        #endregion
    }
}
