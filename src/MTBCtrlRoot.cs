using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using log4net;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// The start of the kernel: reads the configuration of one configuration folder, creates the
    /// stand device and its components, connects the device and initializes everything.
    /// </summary>
    public class MTBCtrlRoot
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Component classes of this family by their class refid.
        /// </summary>
        private static readonly Dictionary<string, Func<MTBCtrlDevice, XmlNode, MTBCtrlComponent>> s_ComponentClasses =
            new Dictionary<string, Func<MTBCtrlDevice, XmlNode, MTBCtrlComponent>>()
        {
            { "Changer", (device, node) => new MTBCtrlChangerCan29Stands(device) },
            { "ObjectiveChanger", (device, node) => new MTBCtrlObjectiveChangerCan29Stands(device) },
            { "ReflectorChanger", (device, node) => new MTBCtrlReflectorChangerCan29Stands(device) },
            { "OptovarChanger", (device, node) => new MTBCtrlOptovarChangerCan29Stands(device) },
            { "RLTLSwitch", (device, node) => new MTBCtrlRLTLSwitchCan29Stands(device) },
            { "Shutter", (device, node) => new MTBCtrlShutterCan29Stands(device) },
            { "Lamp3200K", (device, node) => new MTBCtrlLampCan29Stands(device) },
            { "Servo", (device, node) => new MTBCtrlServoCan29Stands(device) },
            { "Focus", (device, node) => new MTBCtrlFocusCan29Stands(device) },
            { "Stage", (device, node) => new MTBCtrlStageCan29Stands(device) },
            { "StageAxis", (device, node) => new MTBCtrlStageAxisCan29Stands(device, int.Parse(ReadRefid(node, "AxisNumber"), CultureInfo.InvariantCulture)) },
            { "MicroscopeManager", (device, node) => new MTBCtrlMicroscopeManagerCan29Stands(device) },
        };

        private MTBCtrlConfiguration m_Configuration;
        private MTBCtrlDevice m_Device = null;
        private MTBClientMgr m_MTBClientMgr = new MTBClientMgr();
        private List<MTBCtrlComponent> m_Components = new List<MTBCtrlComponent>();

        /// <summary>
        /// Only stores the folder; Start does the work.
        /// </summary>
        public MTBCtrlRoot(string configFolder)
        {
            m_Configuration = new MTBCtrlConfiguration(configFolder);
        }

        #region properties
        public MTBCtrlConfiguration Configuration
        {
            get { return m_Configuration; }
        }

        /// <summary>
        /// The stand device.
        /// </summary>
        public MTBCtrlDevice Device
        {
            get { return m_Device; }
        }

        public MTBClientMgr MTBClientMgr
        {
            get { return m_MTBClientMgr; }
        }

        /// <summary>
        /// A copy of the configured components, in configuration order; the port's thread reads it
        /// while the start adds to and the stop clears the list.
        /// </summary>
        internal MTBCtrlComponent[] Components
        {
            get { lock (m_Components) return m_Components.ToArray(); }
        }
        #endregion

        #region start / stop
        /// <summary>
        /// Raised during Start once the device's CAN port exists and before anything is read from
        /// the stand (e.g. to seed a simulated stand through the device's CanPort).
        /// </summary>
        public event EventHandler DeviceConnected = null;

        internal void OnDeviceConnected()
        {
            if (DeviceConnected != null)
                DeviceConnected(this, EventArgs.Empty);
        }

        /// <summary>
        /// Reads MTBConfiguration.xml, creates the device and the components, connects the device
        /// and runs InitFromXML, Init, InitFromHardware and FinishInitialization on each.
        /// </summary>
        public void Start()
        {
            m_Configuration.IsInitialized = false;

            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(m_Configuration.ConfigFolder, MTBCtrlConfiguration.ConfigurationFile));
            XmlNode deviceNode = doc.SelectSingleNode("/MTBConfiguration/device");

            m_Device = new MTBCtrlDeviceCan29Stands(this);
            m_Device.InitFromXML(deviceNode, null);
            m_Device.Connect();

            foreach (XmlNode componentNode in deviceNode.SelectNodes("component"))
            {
                string classRefid = ReadRefid(componentNode, "class");
                Func<MTBCtrlDevice, XmlNode, MTBCtrlComponent> create;
                if (classRefid == null || !s_ComponentClasses.TryGetValue(classRefid, out create))
                    throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.MTBCfgFileExcpt, classRefid);

                MTBCtrlComponent component = create(m_Device, componentNode);
                component.InitFromXML(componentNode, null);
                lock (m_Components)
                    m_Components.Add(component);
            }

            foreach (MTBCtrlComponent component in m_Components)
                component.Init();

            foreach (MTBCtrlComponent component in m_Components)
            {
                try
                {
                    if (!component.InitFromHardware())
                        log.WarnFormat("InitFromHardware of {0} failed", component.Name);
                }
                catch (MTBException ex)
                {
                    log.Error("InitFromHardware of " + component.Name + " failed", ex);
                }
            }

            foreach (MTBCtrlComponent component in m_Components)
                component.FinishInitialization();

            m_Configuration.IsInitialized = true;
        }

        /// <summary>
        /// Disposes the components and the device.
        /// </summary>
        public void Stop()
        {
            m_Configuration.IsInitialized = false;
            for (int i = m_Components.Count - 1; i >= 0; i--)
                m_Components[i].Dispose();
            lock (m_Components)
                m_Components.Clear();
            if (m_Device != null)
                m_Device.Dispose();
        }
        #endregion

        /// <summary>
        /// The configured component with that name, null when absent.
        /// </summary>
        public MTBCtrlComponent GetComponentFullConfig(string componentName)
        {
            foreach (MTBCtrlComponent component in m_Components)
            {
                if (component.Name == componentName)
                    return component;
            }
            return null;
        }

        private static string ReadRefid(XmlNode node, string childName)
        {
            XmlNode child = node.SelectSingleNode(childName);
            if (child == null || child.Attributes["refid"] == null)
                return null;
            return child.Attributes["refid"].Value;
        }
    }
}
