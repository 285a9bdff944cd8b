using System;
using System.IO;
using System.Xml;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// The configuration folder: the configuration XML and the components files.
    /// </summary>
    public class MTBCtrlConfiguration
    {
        public const string ConfigurationFile = "MTBConfiguration.xml";
        public const string UserComponentsFile = "MTBComponents_User.xml";

        private string m_ConfigFolder;
        private bool m_IsInitialized = false;

        public MTBCtrlConfiguration(string configFolder)
        {
            m_ConfigFolder = configFolder;
        }

        #region properties
        public string ConfigFolder
        {
            get { return m_ConfigFolder; }
        }

        /// <summary>
        /// False during the kernel start, true after every component finished initialization.
        /// </summary>
        public bool IsInitialized
        {
            get { return m_IsInitialized; }
            internal set { m_IsInitialized = value; }
        }
        #endregion

        #region components files
        /// <summary>
        /// The first element named elementName whose ID attribute equals id, in the file fileName of
        /// the configuration folder, else in the user components file; null when none.
        /// </summary>
        public XmlNode ReadXMLComponentsNode(string fileName, string elementName, string id)
        {
            XmlNode node = FindComponentsNode(Path.Combine(m_ConfigFolder, fileName), elementName, id);
            if (node == null)
                node = FindComponentsNode(Path.Combine(m_ConfigFolder, UserComponentsFile), elementName, id);
            return node;
        }

        private static XmlNode FindComponentsNode(string path, string elementName, string id)
        {
            if (!File.Exists(path))
                return null;
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            foreach (XmlElement element in doc.GetElementsByTagName(elementName))
            {
                if (element.GetAttribute("ID") == id)
                    return element;
            }
            return null;
        }
        #endregion
    }
}
