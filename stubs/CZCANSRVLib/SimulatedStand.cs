// Stand-in for the stand behind the CAN port: a simulated stand. No hardware is driven.
using System;
using System.Collections.Generic;
using System.Text;

namespace CZCANSRVLib
{
    /// <summary>
    /// A plain simulated stand. It answers reads from the values it holds, keyed by (dest, cmdNr,
    /// sub, first payload byte), stores what writes set and sends the acknowledgements, monitoring
    /// and descriptor messages the drivers wait for. Every number is big-endian.
    /// </summary>
    public class SimulatedStand
    {
        #region Constants
        private const int CONTROLLER_NODE_ADR = 16;
        private const int MSG_READ_MULTIPLE = 21;
        private const int MSG_READ = 24;
        private const int MSG_WRITE = 25;
        private const int MSG_WRITE_NC = 27;
        private const int CLASS_EVENT = 7;
        private const int CLASS_ACK = 8;
        private const int BIOS_CMD = 0xA0;
        private const int CHANGER_CMD = 0xA1;
        private const int LAMP_CMD = 0xA2;
        private const int AXIS_CMD = 0xA3;
        private const int SERVO_CMD = 0xA4;
        private const int SUB_DESCRIPTOR = 5;
        private const int SUB_STATUS = 7;
        private const int SUB_PARAM = 0x20;
        private const int SUB_CONTRAST_METHOD = 0x31;
        private const int SUB_SET_CONTRAST = 0x32;
        private const int ANY = -1;   // dest and cmdNr of the values of a simulated component
        #endregion

        #region Fields
        private readonly CanPort m_Port;
        private readonly object m_Lock = new object();
        // byte[] for single reads, object[] of byte[] for multi-reads
        private readonly Dictionary<(int, int, int, int), object> m_Values = new Dictionary<(int, int, int, int), object>();
        // descriptor message [id hi, id lo, entry, type, value...] by (id, entry)
        private readonly Dictionary<(int, int), byte[]> m_Descriptors = new Dictionary<(int, int), byte[]>();
        #endregion

        #region Constructor and properties
        internal SimulatedStand(CanPort port)
        {
            m_Port = port;
        }

        /// <summary>The stand's own node: the source of every message it sends.</summary>
        public int NodeAddress { get; set; } = 32;
        #endregion

        #region Seeding
        /// <summary>Holds the answer to a read of (dest, cmdNr, sub) whose payload starts with id.</summary>
        public void SetValue(int dest, int cmdNr, int sub, int id, byte[] reply)
        {
            lock (m_Lock) m_Values[(dest, cmdNr, sub, id)] = reply;
        }

        /// <summary>Holds the frames of a multi-read (units, samples, statistics).</summary>
        public void SetFrames(int dest, int cmdNr, int sub, int id, IList<byte[]> frames)
        {
            lock (m_Lock) m_Values[(dest, cmdNr, sub, id)] = new List<object>(frames).ToArray();
        }

        /// <summary>Holds a text answer (info strings), read with an empty payload.</summary>
        public void SetText(int dest, int cmdNr, int sub, string text)
        {
            SetValue(dest, cmdNr, sub, 0, Encoding.ASCII.GetBytes(text));
        }

        /// <summary>Holds a descriptor entry.</summary>
        public void SetDescriptor(ushort id, byte entry, byte type, byte[] value)
        {
            lock (m_Lock) m_Descriptors[(id, entry)] = Concat(new byte[] { (byte)(id >> 8), (byte)id, entry, type }, value);
        }

        /// <summary>
        /// Records a part of a device configured as simulated: reads on any cmdNr for that CAN id
        /// then answer from it.
        /// </summary>
        public void AddSimulatedComponent(string canId, string motorization, short minAD, short maxAD, short typADDeviation, short maxADDeviation)
        {
            byte id = byte.Parse(canId);
            int status = (int.Parse(motorization) & 3) << 2 | 1 << 5;
            SetValue(ANY, ANY, SUB_STATUS, id, Concat(new byte[] { id }, Int32Bytes(status)));
            SetValue(ANY, ANY, 64, id, new byte[] { id, 0 });
            SetValue(ANY, ANY, 6, id, Concat(new byte[] { id }, Concat(Int16Bytes(typADDeviation), Int16Bytes(maxADDeviation))));
            SetValue(ANY, ANY, 11, id, Concat(new byte[] { id }, Int16Bytes(maxAD)));
            SetValue(ANY, ANY, 1, id, Concat(new byte[] { id }, Int16Bytes(minAD)));
            SetFrames(ANY, ANY, 8, id, new[] { Concat(new byte[] { id }, Encoding.ASCII.GetBytes("native")) });
        }

        /// <summary>Sends a message of the stand's own (src = NodeAddress).</summary>
        public void Send(short cmdClass, short cmdNr, short sub, short pid, byte[] data)
        {
            m_Port.Deliver(CONTROLLER_NODE_ADR, (short)NodeAddress, cmdClass, cmdNr, sub, pid, data);
        }
        #endregion

        #region Receiving
        /// <summary>
        /// Handles one message from the port. Reads answer from what is held (false when nothing
        /// is); writes store, send their messages and answer their payload back.
        /// </summary>
        internal bool Receive(int dest, int cmdClass, int cmdNr, int sub, short pid, object payload, out object result)
        {
            byte[] data = payload as byte[] ?? (payload is byte b ? new byte[] { b } : new byte[0]);
            int id = data.Length > 0 ? data[0] : 0;
            lock (m_Lock)
            {
                result = null;
                if (cmdNr == CHANGER_CMD && cmdClass == MSG_WRITE)
                    cmdClass = MSG_READ;   // the changers' channel only reads: a goto comes on BIOS_CMD
                if (cmdClass == MSG_WRITE || cmdClass == MSG_WRITE_NC)
                {
                    Write(dest, cmdClass, cmdNr, sub, pid, data);
                    result = data;
                }
                else if (cmdClass == MSG_READ && cmdNr == BIOS_CMD && sub == SUB_DESCRIPTOR)
                    result = m_Descriptors.GetValueOrDefault((data[0] << 8 | data[1], data[2]));
                else if (cmdClass == MSG_READ)
                    result = Get(dest, cmdNr, sub, id) as byte[];
                else if (cmdClass == MSG_READ_MULTIPLE)
                    result = Get(dest, cmdNr, sub, id) as object[];
                return result != null;
            }
        }

        /// <summary>A write: payload [CanID, value...].</summary>
        private void Write(int dest, int cmdClass, int cmdNr, int sub, short pid, byte[] data)
        {
            byte id = data.Length > 0 ? data[0] : (byte)0;
            int readSub = sub == 65 ? 64 : sub & ~0x10;
            if (cmdNr == BIOS_CMD && sub == SUB_DESCRIPTOR)
            {
                m_Descriptors[(data[0] << 8 | data[1], data[2])] = data;
                Send(CLASS_EVENT, BIOS_CMD, SUB_DESCRIPTOR, pid, data);
                return;
            }
            if (cmdNr == BIOS_CMD && sub == SUB_SET_CONTRAST)
            {
                m_Values[(dest, BIOS_CMD, SUB_CONTRAST_METHOD, 0)] = data;
                Send(CLASS_EVENT, BIOS_CMD, SUB_CONTRAST_METHOD, pid, data);
                return;
            }
            if (cmdNr == BIOS_CMD && (sub == 66 || sub == 67))
            {
                // BIOS lock, unlock: [shifter, Int32 high mask, Int32 low mask], one bit a part
                ulong mask = (ulong)(uint)ReadInt32(data, 1) << 32 | (uint)ReadInt32(data, 5);
                for (int bit = 0; bit < 64; bit++)
                    if ((mask >> bit & 1) != 0)
                        SetLocked(data[0] * 64 + bit, sub == 66);
                return;
            }
            if (cmdNr == BIOS_CMD && sub == 68)   // renew lock
                return;
            if (cmdNr == BIOS_CMD && readSub == 1)   // a changer's goto, kept and reported on its channel
                cmdNr = CHANGER_CMD;

            // a part's command with its locked sub (sub | 0x10) locks it, the plain sub frees it
            if (cmdNr >= BIOS_CMD && cmdNr <= SERVO_CMD && (readSub == 1 || readSub >= SUB_PARAM && readSub <= 0x22))
                SetLocked(id, (sub & 0x10) != 0);

            if (readSub == 1 && cmdNr == AXIS_CMD && m_Values.ContainsKey((id, 2, 9, 0)) && data.Length > 5 && (data[5] & 3) == 1)
            {
                // a stage controller's relative move: the step is added to the held position
                data = (byte[])data.Clone();
                Array.Copy(Int32Bytes(ReadInt32((Get(dest, cmdNr, 1, id) as byte[]) ?? new byte[5], 1) + ReadInt32(data, 1)), 0, data, 1, 4);
            }
            m_Values[(dest, cmdNr, readSub, id)] = data;
            // a stop (speed 0): the part settles where it stands, after the acknowledgement
            bool stop = (cmdNr == AXIS_CMD || cmdNr == SERVO_CMD) && (readSub == SUB_PARAM || sub == 0) && Array.FindIndex(data, 1, v => v != 0) < 0;
            if (cmdClass == MSG_WRITE)
                Answer(dest, cmdNr, sub, readSub, pid, data, stop);
            if (stop)
                Send(CLASS_EVENT, (short)cmdNr, 3, pid, (Get(dest, cmdNr, 1, id) as byte[]) ?? new byte[] { id, 0, 0 });
        }

        /// <summary>The messages and the acknowledgement of a write that asks for completion.</summary>
        private void Answer(int dest, int cmdNr, int sub, int readSub, short pid, byte[] data, bool stop)
        {
            byte id = data.Length > 0 ? data[0] : (byte)0;

            if (readSub == 1 && cmdNr >= CHANGER_CMD && cmdNr <= SERVO_CMD)
            {
                // position set: positions, then settled
                Send(CLASS_EVENT, (short)cmdNr, 2, pid, data);
                Send(CLASS_EVENT, (short)cmdNr, 3, pid, data);
            }
            else if (cmdNr == BIOS_CMD && readSub == SUB_PARAM)
            {
                // lamp parameter p: 0 off, 1 on, 2 on + 3200K; kept in status bits 18 and 19
                byte[] status = (byte[])((Get(dest, LAMP_CMD, SUB_STATUS, id) as byte[]) ?? new byte[5]).Clone();
                status[0] = id;
                int bits = ReadInt32(status, 1) & ~(3 << 18) | (data[1] >= 1 ? 1 << 18 : 0) | (data[1] == 2 ? 1 << 19 : 0);
                Array.Copy(Int32Bytes(bits), 0, status, 1, 4);
                m_Values[(dest, LAMP_CMD, SUB_STATUS, id)] = status;
                Send(CLASS_EVENT, LAMP_CMD, 4, pid, status);
            }
            // a servo speed's reply says settled when the speed is 0
            Send(CLASS_ACK, (short)cmdNr, (short)sub, pid, new byte[] { id, 0, 0, (byte)(cmdNr == SERVO_CMD && readSub == SUB_PARAM && stop ? 0xF0 : 0x00), 0 });
        }

        /// <summary>Marks a part locked or free at the stand: bit 6 of its held status words.</summary>
        private void SetLocked(int id, bool locked)
        {
            foreach ((int, int, int, int) key in new List<(int, int, int, int)>(m_Values.Keys))
            {
                if (key.Item3 == SUB_STATUS && key.Item4 == id && m_Values[key] is byte[] status && status.Length >= 5)
                {
                    status = (byte[])status.Clone();
                    Array.Copy(Int32Bytes(ReadInt32(status, 1) & ~(1 << 6) | (locked ? 1 << 6 : 0)), 0, status, 1, 4);
                    m_Values[key] = status;
                }
            }
        }

        /// <summary>The value held for a read, else the one of a simulated component.</summary>
        private object Get(int dest, int cmdNr, int sub, int id)
        {
            return m_Values.GetValueOrDefault((dest, cmdNr, sub, id)) ?? m_Values.GetValueOrDefault((ANY, ANY, sub, id));
        }
        #endregion

        #region Conversion
        private static byte[] Concat(byte[] a, byte[] b)
        {
            byte[] r = new byte[a.Length + (b == null ? 0 : b.Length)];
            a.CopyTo(r, 0);
            b?.CopyTo(r, a.Length);
            return r;
        }

        private static byte[] Int32Bytes(int v)
        {
            return new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        }

        private static byte[] Int16Bytes(short v)
        {
            return new byte[] { (byte)(v >> 8), (byte)v };
        }

        private static int ReadInt32(byte[] d, int i)
        {
            return d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
        }

        private static short ReadInt16(byte[] d, int i)
        {
            return (short)(d.Length > i + 1 ? d[i] << 8 | d[i + 1] : 0);
        }
        #endregion
    }
}
