/*
 * Keeps logged-in client IDs in one list, and every member holds the list's lock while using it.
 * Login adds an ID only once, so a single Logout removes it. Contains answers true for the two
 * fixed IDs without consulting the list, so logging them out has no effect.
 */
using System;
using System.Collections.Generic;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Clients logged in to the kernel. "MainCtrl" and "MTBServer" are the kernel's own and are
    /// always contained.
    /// </summary>
    public class MTBClientMgr
    {
        public const string MainCtrlClientID = "MainCtrl";
        public const string MTBServerClientID = "MTBServer";

        private List<string> m_Clients = new List<string>();

        public void Login(string clientID)
        {
            lock (m_Clients)
            {
                if (!m_Clients.Contains(clientID))
                    m_Clients.Add(clientID);
            }
        }

        public void Logout(string clientID)
        {
            lock (m_Clients)
                m_Clients.Remove(clientID);
        }

        public bool Contains(string clientID)
        {
            if (clientID == MainCtrlClientID || clientID == MTBServerClientID)
                return true;
            lock (m_Clients)
                return m_Clients.Contains(clientID);
        }
    }
}
