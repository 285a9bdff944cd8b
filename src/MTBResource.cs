using System;
using System.Resources;

namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// Texts of the API, read from MTBResource.resx (embedded in this assembly).
    /// </summary>
    public class MTBResource
    {
        #region Fields

        private static readonly MTBResource m_Instance = new MTBResource();

        private ResourceManager m_ResourceManager;

        #endregion

        private MTBResource()
        {
            m_ResourceManager = new ResourceManager(typeof(MTBResource));
        }

        public static MTBResource Instance
        {
            get { return m_Instance; }
        }

        /// <summary>
        /// The text stored under key.
        /// </summary>
        public string GetResString(string key)
        {
            return m_ResourceManager.GetString(key);
        }
    }
}
