using System;
using System.Collections.Generic;
using System.Threading;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Called when a requested process ID was not released within its timeout.
    /// </summary>
    public delegate void ProcessIDTimeoutFunc();

    /// <summary>
    /// Process IDs (PIDs) of the CAN port for commands that wait for their own acknowledgement.
    /// Each PID carries the requesting client, a tag and a timeout timer.
    /// </summary>
    public class MTBProcessIDPool
    {
        #region nested
        private class PIDEntry
        {
            public string ClientID;
            public object Tag;
            public Timer Timer;
            public ProcessIDTimeoutFunc TimeoutCallback;
        }
        #endregion

        private Dictionary<short, PIDEntry> m_Entries = new Dictionary<short, PIDEntry>();
        private short m_FirstID;
        private short m_LastID;
        private short m_NextID;

        /// <summary>
        /// Hands out PIDs from firstID to lastID, round robin.
        /// </summary>
        public MTBProcessIDPool(short firstID, short lastID)
        {
            m_FirstID = firstID;
            m_LastID = lastID;
            m_NextID = firstID;
        }

        #region public
        /// <summary>
        /// Allocates a free PID. When it is not released within timeout ms, it is released and then
        /// timeoutCallback is called.
        /// </summary>
        public short RequestID(int timeout, ProcessIDTimeoutFunc timeoutCallback, string clientID, object tag)
        {
            lock (m_Entries)
            {
                while (m_Entries.ContainsKey(m_NextID))
                    m_NextID = (m_NextID >= m_LastID) ? m_FirstID : (short)(m_NextID + 1);
                short pid = m_NextID;
                m_NextID = (m_NextID >= m_LastID) ? m_FirstID : (short)(m_NextID + 1);

                PIDEntry entry = new PIDEntry();
                entry.ClientID = clientID;
                entry.Tag = tag;
                entry.TimeoutCallback = timeoutCallback;
                m_Entries.Add(pid, entry);
                // the timer starts only after the entry is stored
                entry.Timer = new Timer(OnTimeout, pid, timeout, Timeout.Infinite);
                return pid;
            }
        }

        /// <summary>
        /// Frees the PID and cancels its timer. Unknown PIDs are ignored.
        /// </summary>
        public void ReleaseID(short PID)
        {
            Remove(PID);
        }

        /// <summary>
        /// The tag given to RequestID, null for a PID not outstanding.
        /// </summary>
        public object GetTag(short PID)
        {
            lock (m_Entries)
            {
                PIDEntry entry;
                return m_Entries.TryGetValue(PID, out entry) ? entry.Tag : null;
            }
        }

        /// <summary>
        /// True while a PID requested for that client is outstanding.
        /// </summary>
        public bool RequestedForClient(string clientID)
        {
            lock (m_Entries)
            {
                foreach (PIDEntry entry in m_Entries.Values)
                {
                    if (entry.ClientID == clientID)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Releases all PIDs without calling their callbacks.
        /// </summary>
        public void Clear()
        {
            lock (m_Entries)
            {
                foreach (PIDEntry entry in m_Entries.Values)
                    entry.Timer.Dispose();
                m_Entries.Clear();
            }
        }
        #endregion

        private void OnTimeout(object state)
        {
            // released first, so the callback sees the PID no longer outstanding
            PIDEntry entry = Remove((short)state);
            if (entry != null && entry.TimeoutCallback != null)
                entry.TimeoutCallback();
        }

        /// <summary>
        /// Takes the PID's entry out and cancels its timer; null for a PID not outstanding.
        /// </summary>
        private PIDEntry Remove(short PID)
        {
            PIDEntry entry;
            lock (m_Entries)
            {
                if (!m_Entries.TryGetValue(PID, out entry))
                    return null;
                m_Entries.Remove(PID);
            }
            entry.Timer.Dispose();
            return entry;
        }
    }
}
