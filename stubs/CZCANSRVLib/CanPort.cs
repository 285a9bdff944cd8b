// Stand-in for the CAN server's interop library: the port, connected to a simulated stand.
// No hardware is driven.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace CZCANSRVLib
{
    /// <summary>
    /// The CAN port. Every message the stand sends is raised as MessageReceived on one background
    /// worker thread, in order, never inside the caller's stack.
    /// </summary>
    public class CanPort : IPort
    {
        #region Fields
        private readonly BlockingCollection<Action> m_Queue = new BlockingCollection<Action>();
        #endregion

        #region Constructor
        public CanPort()
        {
            Stand = new SimulatedStand(this);
            Thread worker = new Thread(() => { foreach (Action deliver in m_Queue.GetConsumingEnumerable()) deliver(); });
            worker.IsBackground = true;
            worker.Name = "CanPort";
            worker.Start();
        }
        #endregion

        #region Properties and events
        /// <summary>The simulated stand behind the port.</summary>
        public SimulatedStand Stand { get; }

        public event CanMessageHandler MessageReceived;
        #endregion

        #region IPort
        public bool SendMessage(CZCom_MessageType msgType, Int16 destAddr, Int16 sourceAddr, Int16 cmdClass,
            Int16 cmdNr, Int16 cmdSubNr, Int16 PID, Object data)
        {
            Stand.Receive(destAddr, cmdClass, cmdNr, cmdSubNr, PID, data, out _);
            return true;
        }

        public bool SendReadCan29Msg(Int16 destAddr, Int16 sourceAddr, Int16 cmdClass, Int16 cmdNr,
            Int16 cmdSubNr, Object data, out Object result, Int16 PID, int timeout = 0)
        {
            return Stand.Receive(destAddr, cmdClass, cmdNr, cmdSubNr, PID, data, out result);
        }

        public bool SendReadMultipleCan29Msg(Int16 destAddr, Int16 sourceAddr, Int16 cmdClass, Int16 cmdNr,
            Int16 cmdSubNr, Object data, out Object result, Int16 PID, int timeout = 0)
        {
            return Stand.Receive(destAddr, cmdClass, cmdNr, cmdSubNr, PID, data, out result);
        }
        #endregion

        #region Delivery
        /// <summary>Queues a message from the stand for the worker thread.</summary>
        internal void Deliver(Int16 destAddr, Int16 sourceAddr, Int16 cmdClass, Int16 cmdNr, Int16 cmdSubNr, Int16 PID, byte[] data)
        {
            Object message = data == null || data.Length == 0 ? (Object)DBNull.Value : data;
            m_Queue.Add(() => MessageReceived?.Invoke(CZCom_MessageType.Can_29_Std_A_Msg, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message));
        }
        #endregion
    }
}
