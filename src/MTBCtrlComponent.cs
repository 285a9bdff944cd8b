using System;
using System.Xml;
using CZCANSRVLib;
using log4net;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Base of every component of the device: configuration (CAN id, motorization,
    /// accessibility, sync timeout), locking, busy state, the common events and the message hook.
    /// </summary>
    public class MTBCtrlComponent : MTBCtrlBase
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public const int DefaultSyncTimeout = 5000;

        protected MTBCtrlDevice m_Device;
        protected string m_ID = string.Empty;
        protected string m_UniqueName = string.Empty;
        protected int m_CanID;
        protected BusyState m_IsBusy = BusyState.Idle;
        protected bool m_IsLocked = false;
        protected string m_LockerClientID = string.Empty;
        protected MTBMotorization m_Motorization;
        protected int m_SyncTimeout = DefaultSyncTimeout;

        public MTBCtrlComponent(MTBCtrlDevice device)
        {
            m_Device = device;
        }

        #region events
        public event MTBBusyChangedHandler MTBBusyChangedEvent = null;
        public event MTBLockingChangedHandler MTBLockingChangedEvent = null;
        public event MTBErrorHandler MTBErrorEvent = null;

        /// <summary>
        /// Raises MTBBusyChangedEvent; called by the device when the busy state changes.
        /// </summary>
        public void OnMTBBusyChanged(bool busy)
        {
            RaiseEvent(MTBBusyChangedEvent, busy);
        }

        public void OnMTBLockingChanged(bool locked)
        {
            RaiseEvent(MTBLockingChangedEvent, locked);
        }

        public void OnMTBError(MTBExceptionCode code, string message)
        {
            log.ErrorFormat("{0}: {1} ({2})", m_Name, message, code);
            RaiseEvent(MTBErrorEvent, code, message);
        }

        /// <summary>
        /// Queues one call of every handler of an event.
        /// </summary>
        protected void RaiseEvent(Delegate handlers, params object[] args)
        {
            AsyncHelper.FireEvent(m_UniqueName, handlers, args);
        }
        #endregion

        #region properties
        public MTBCtrlDevice Device
        {
            get { return m_Device; }
        }

        public string ID
        {
            get { return m_ID; }
        }

        public int CanID
        {
            get { return m_CanID; }
        }

        public MTBAccessibility Accessibility
        {
            get { return m_Accessibility; }
        }

        public MTBMotorization Motorization
        {
            get { return m_Motorization; }
        }

        public bool IsMonitoring
        {
            get { return m_IsMonitoring; }
        }

        /// <summary>
        /// True when any busy flag is set.
        /// </summary>
        public bool IsBusy
        {
            get { return IsBusyState != BusyState.Idle; }
        }

        public virtual BusyState IsBusyState
        {
            get { return m_IsBusy; }
            set { m_IsBusy = value; }
        }

        public MTBClientMgr MTBClientMgr
        {
            get { return m_Device.Root.MTBClientMgr; }
        }
        #endregion

        #region locking
        /// <summary>
        /// Plain state; the CAN helper sets it and raises the event itself.
        /// </summary>
        public bool IsLocked
        {
            get { return m_IsLocked; }
            set { m_IsLocked = value; }
        }

        public string LockerClientID
        {
            get { return m_LockerClientID; }
            set { m_LockerClientID = value; }
        }

        public bool IsLockedForClient(string clientID)
        {
            return m_IsLocked && m_LockerClientID == clientID;
        }

        public bool IsLockedForOtherClient(string clientID)
        {
            return m_IsLocked && m_LockerClientID != clientID;
        }

        /// <summary>
        /// Access and locking check of every public set entry (as the shutter's Expose): throws
        /// unless the part is controllable and not locked by another client.
        /// </summary>
        internal void CheckControlAccess(string clientID)
        {
            if ((m_Accessibility & (MTBAccessibility.Global | MTBAccessibility.Own)) == 0)
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"), MTBExceptionCode.NotControllable);

            if (IsLockedForOtherClient(clientID))
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.WrongLockingID);
        }

        /// <summary>
        /// Local lock: true when taken, false when the client holds it already. Throws when
        /// another client holds it or the client is not logged in.
        /// </summary>
        public virtual bool Lock(string clientID)
        {
            if (m_IsLocked)
            {
                if (m_LockerClientID == clientID)
                    return false;
                throw new MTBException(MTBResource.Instance.GetResString("errAlreadyLocked"), MTBExceptionCode.ErrClientAlreadyLocked);
            }
            if (!MTBClientMgr.Contains(clientID))
                throw new MTBException(MTBResource.Instance.GetResString("errClientNotAvailable"), MTBExceptionCode.ErrClientNotAvailable, clientID);

            m_LockerClientID = clientID;
            m_IsLocked = true;
            OnMTBLockingChanged(true);
            return true;
        }

        /// <summary>
        /// False unless the client holds the lock.
        /// </summary>
        public virtual bool Unlock(string clientID)
        {
            if (!IsLockedForClient(clientID))
                return false;

            m_LockerClientID = string.Empty;
            m_IsLocked = false;
            OnMTBLockingChanged(false);
            return true;
        }
        #endregion

        #region initialization
        /// <summary>
        /// Reads name, CanAdress, Motorization, Accessibility and SyncTimeout. With toCompare the
        /// values are compared and a difference sets ConfigurationHasChanged.
        /// </summary>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            m_ID = m_Name;
            m_UniqueName = m_Name;
            m_CanID = ReadXmlInt(node, "CanAdress", 0);
            m_Motorization = ReadXmlEnum<MTBMotorization>(node, "Motorization", m_Motorization);
            m_Accessibility = ReadXmlEnum<MTBAccessibility>(node, "Accessibility", m_Accessibility);
            m_SyncTimeout = ReadXmlInt(node, "SyncTimeout", DefaultSyncTimeout);

            MTBCtrlComponent old = toCompare as MTBCtrlComponent;
            if (old != null)
            {
                if (old.m_CanID != m_CanID)
                {
                    TraceConfigChanged("CanAdress", m_CanID.ToString(), old.m_CanID.ToString());
                    m_ConfigurationHasChanged = true;
                }
                if (old.m_Motorization != m_Motorization)
                {
                    TraceConfigChanged("Motorization", m_Motorization.ToString(), old.m_Motorization.ToString());
                    m_ConfigurationHasChanged = true;
                }
                if (old.m_Accessibility != m_Accessibility)
                {
                    TraceConfigChanged("Accessibility", m_Accessibility.ToString(), old.m_Accessibility.ToString());
                    m_ConfigurationHasChanged = true;
                }
                if (old.m_SyncTimeout != m_SyncTimeout)
                {
                    TraceConfigChanged("SyncTimeout", m_SyncTimeout.ToString(), old.m_SyncTimeout.ToString());
                    m_ConfigurationHasChanged = true;
                }
            }
        }

        /// <summary>
        /// Resolves references to other components after the configuration is loaded.
        /// </summary>
        public virtual void Init()
        {
        }

        public virtual bool InitFromHardware()
        {
            return true;
        }

        public virtual bool FinishInitialization()
        {
            return true;
        }
        #endregion

        #region messages
        /// <summary>
        /// Called by the device for every message of the CAN port.
        /// </summary>
        internal void DispatchMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
        }

        /// <summary>
        /// Message hook; message is byte[] or DBNull.Value for an empty payload.
        /// </summary>
        protected virtual void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
        }
        #endregion
    }
}
