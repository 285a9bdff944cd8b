using System;
using System.Xml;
using CZCANSRVLib;
using log4net;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Device on a CAN port: the port, the stand's node address, the port's shared process ID and
    /// the pool of requested process IDs. Every message of the port goes to every component.
    /// </summary>
    public class MTBCtrlCanPortDevice : MTBCtrlDevice
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>PID used for reads and sends that do not request their own.</summary>
        public const short SharedProcID = 1;

        protected IPort m_CanPort = null;
        protected int m_CanNodeAddress;
        protected short m_CanProcID = SharedProcID;
        protected MTBProcessIDPool m_CanProcIDs = new MTBProcessIDPool(2, 255);

        public MTBCtrlCanPortDevice(MTBCtrlRoot root)
            : base(root)
        {
        }

        #region properties
        public IPort CanPort
        {
            get { return m_CanPort; }
        }

        public int CanNodeAddress
        {
            get { return m_CanNodeAddress; }
        }

        public short CanProcID
        {
            get { return m_CanProcID; }
        }

        public MTBProcessIDPool CanProcIDs
        {
            get { return m_CanProcIDs; }
        }
        #endregion

        #region initialization
        /// <summary>
        /// Reads the stand's node address from CanAdress.
        /// </summary>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            m_CanNodeAddress = ReadXmlInt(node, "CanAdress", 0);
        }

        /// <summary>
        /// Creates the port, sets its stand to the node address and subscribes to its messages;
        /// then the root reports the connected device (before anything is read from the stand).
        /// </summary>
        internal override void Connect()
        {
            CanPort port = new CanPort();
            port.Stand.NodeAddress = m_CanNodeAddress;
            port.MessageReceived += new CanMessageHandler(OnMessageReceived);
            m_CanPort = port;
            m_SimulationDevice = m_Simulated ? port.Stand : null;
            m_Root.OnDeviceConnected();
        }
        #endregion

        #region messages
        private void OnMessageReceived(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            byte[] bytes = message as byte[];
            if (message == null || (bytes != null && bytes.Length == 0))
                message = DBNull.Value;

            foreach (MTBCtrlComponent component in m_Root.Components)
            {
                try
                {
                    component.DispatchMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
                }
                catch (Exception ex)
                {
                    log.Error("AnalyseMessage of " + component.Name + " failed", ex);
                }
            }
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (m_CanPort is CanPort)
                ((CanPort)m_CanPort).MessageReceived -= new CanMessageHandler(OnMessageReceived);
            m_CanProcIDs.Clear();
            base.Dispose(disposing);
        }
    }
}
