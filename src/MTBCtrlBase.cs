using System;
using System.Globalization;
using System.Xml;
using log4net;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Common base of the device and its components: name, accessibility, monitoring flag,
    /// configuration comparison and the dispose pattern.
    /// </summary>
    public class MTBCtrlBase : MTBCtrlIdent, IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        protected string m_Name = string.Empty;
        protected MTBAccessibility m_Accessibility;
        protected bool m_IsMonitoring = false;
        protected bool m_ConfigurationHasChanged = false;
        private bool m_Disposed = false;

        #region properties
        public string Name
        {
            get { return m_Name; }
        }

        /// <summary>
        /// Set when the configuration differs from the previous one or from the hardware.
        /// </summary>
        public bool ConfigurationHasChanged
        {
            get { return m_ConfigurationHasChanged; }
            set { m_ConfigurationHasChanged = value; }
        }
        #endregion

        #region configuration
        /// <summary>
        /// Logs a mismatch between configuration and hardware (or previous configuration).
        /// </summary>
        public void TraceConfigChanged(string item, string newValue, string oldValue)
        {
            log.WarnFormat("Configuration of {0} changed: {1} is '{2}', was '{3}'", m_Name, item, newValue, oldValue);
        }

        /// <summary>
        /// Reads the name attribute. With toCompare, a different name sets ConfigurationHasChanged.
        /// </summary>
        public virtual void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            XmlAttribute nameAttr = node.Attributes["name"];
            m_Name = (nameAttr != null) ? nameAttr.Value : string.Empty;

            MTBCtrlBase old = toCompare as MTBCtrlBase;
            if (old != null && old.Name != m_Name)
            {
                TraceConfigChanged("name", m_Name, old.Name);
                m_ConfigurationHasChanged = true;
            }
        }

        /// <summary>
        /// refid attribute of the child element childName, null when the child is absent.
        /// </summary>
        protected static string ReadXmlRefid(XmlNode node, string childName)
        {
            XmlNode child = node.SelectSingleNode(childName);
            if (child == null || child.Attributes["refid"] == null)
                return null;
            return child.Attributes["refid"].Value;
        }

        protected static int ReadXmlInt(XmlNode node, string childName, int defaultValue)
        {
            string refid = ReadXmlRefid(node, childName);
            return (refid == null) ? defaultValue : int.Parse(refid, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "1" / "true" give true; an absent child gives false.
        /// </summary>
        protected static bool ReadXmlBool(XmlNode node, string childName)
        {
            string refid = ReadXmlRefid(node, childName);
            return refid != null && (refid == "1" || string.Compare(refid, "true", true) == 0);
        }

        /// <summary>
        /// Enum value by name or number (flags as "A, B"); defaultValue when absent.
        /// </summary>
        protected static T ReadXmlEnum<T>(XmlNode node, string childName, T defaultValue) where T : struct
        {
            string refid = ReadXmlRefid(node, childName);
            return (refid == null) ? defaultValue : (T)Enum.Parse(typeof(T), refid, true);
        }
        #endregion

        #region monitoring
        /// <summary>
        /// Registers monitoring; overrides read their state after a true result.
        /// </summary>
        public virtual bool StartMonitoring(string clientID)
        {
            m_IsMonitoring = true;
            return true;
        }
        #endregion

        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (m_Disposed)
                return;
            m_Disposed = true;
            m_IsMonitoring = false;
        }
        #endregion
    }
}
