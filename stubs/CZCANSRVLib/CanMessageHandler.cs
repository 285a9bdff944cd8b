// Stand-in for the CAN server's interop library: received-message delegate. No hardware is driven.
using System;

namespace CZCANSRVLib
{
    /// <summary>
    /// A message received from the bus. message is a byte[] or DBNull.Value for an empty payload.
    /// </summary>
    public delegate void CanMessageHandler(CZCom_MessageType msgType, Int16 destAddr, Int16 sourceAddr,
        Int16 cmdClass, Int16 cmdNr, Int16 cmdSubNr, Int16 PID, Object message);
}
