// Stand-in for the CAN server's interop library: the port interface. No hardware is driven.
using System;

namespace CZCANSRVLib
{
    /// <summary>
    /// A CAN port. data may be a byte[], a string, a boxed byte or int, or null.
    /// </summary>
    public interface IPort
    {
        /// <summary>Sends without waiting; false if not sent.</summary>
        bool SendMessage(CZCom_MessageType msgType, Int16 destAddr, Int16 sourceAddr, Int16 cmdClass,
            Int16 cmdNr, Int16 cmdSubNr, Int16 PID, Object data);

        /// <summary>Sends and waits for the answer; result is the answer's byte[].</summary>
        bool SendReadCan29Msg(Int16 destAddr, Int16 sourceAddr, Int16 cmdClass, Int16 cmdNr,
            Int16 cmdSubNr, Object data, out Object result, Int16 PID, int timeout = 0);

        /// <summary>Sends and collects a multi-frame answer; result is an object[] of byte[].</summary>
        bool SendReadMultipleCan29Msg(Int16 destAddr, Int16 sourceAddr, Int16 cmdClass, Int16 cmdNr,
            Int16 cmdSubNr, Object data, out Object result, Int16 PID, int timeout = 0);
    }
}
