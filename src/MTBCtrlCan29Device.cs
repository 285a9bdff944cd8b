using System;
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using log4net;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// CAN29 device: multi-frame reads, descriptor reads and writes, and application info strings
    /// of the stand's nodes.
    /// </summary>
    public class MTBCtrlCan29Device : MTBCtrlCanPortDevice
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private const short CONTROLLER_NODE_ADR = 16;
        private const short MSG_READ = 24;
        private const short MSG_WRITE = 25;
        private const short DESCRIPTOR_CMD = 0xA0;
        private const short DESCRIPTOR_SUB = 5;
        private const short APPINFO_CMD = 2;
        private const short APPINFO_VERSION = 7;

        protected int m_CanBIOSNodeAddress = 0x15;

        public MTBCtrlCan29Device(MTBCtrlRoot root)
            : base(root)
        {
        }

        #region initialization
        /// <summary>
        /// Connects the port and reads the stand's firmware version (0 when unreadable).
        /// </summary>
        internal override void Connect()
        {
            base.Connect();
            float version;
            if (float.TryParse(ReadApplicationInfoString((short)m_CanNodeAddress, APPINFO_VERSION), NumberStyles.Float, CultureInfo.InvariantCulture, out version))
                m_ApplicationVersion = version;
            else
                m_ApplicationVersion = 0;
        }
        #endregion

        #region messages
        /// <summary>
        /// Read with a multi-frame answer: result is object[] of byte[], one per frame.
        /// </summary>
        public bool SendReadMultipleCan29Msg(short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, object data, out object result, short PID, int timeout)
        {
            return m_CanPort.SendReadMultipleCan29Msg(destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, data, out result, PID, timeout);
        }

        /// <summary>
        /// Application info string (id 7 = firmware version) of a node, empty when unreadable.
        /// </summary>
        public string ReadApplicationInfoString(short nodeAddress, short infoId)
        {
            object oReturn;
            if (!m_CanPort.SendReadCan29Msg(nodeAddress, CONTROLLER_NODE_ADR, MSG_READ, APPINFO_CMD, infoId, "", out oReturn, m_CanProcID))
                return string.Empty;
            byte[] bytes = oReturn as byte[];
            if (bytes == null)
                return string.Empty;
            int len = Array.IndexOf(bytes, (byte)0);
            return Encoding.ASCII.GetString(bytes, 0, len < 0 ? bytes.Length : len);
        }
        #endregion

        #region descriptors
        /// <summary>
        /// Reads one descriptor entry: the raw answer [id hi, id lo, entry, type, value...] when
        /// valueType is null, else the value converted to Byte, int or String. Throws on a failed
        /// read.
        /// </summary>
        public object ReadDescriptorCmd(bool option, ushort descriptor, ushort entry, Type valueType = null)
        {
            byte[] answer = ReadDescriptor(descriptor, entry);
            if (answer == null)
                throw new MTBException(String.Format(MTBResource.Instance.GetResString("errCan29"), descriptor.ToString("X4") + "/" + entry.ToString("X2")), MTBExceptionCode.ErrCan29Device);
            return ConvertDescriptorValue(answer, valueType);
        }

        /// <summary>
        /// As ReadDescriptorCmd with the raw answer, null for a missing entry.
        /// </summary>
        public object TryReadDescriptorCmd(bool option, bool option2, ushort descriptor, ushort entry)
        {
            return ReadDescriptor(descriptor, entry);
        }

        /// <summary>
        /// Writes one typed descriptor entry: [id hi, id lo, entry, type code, value bytes].
        /// </summary>
        public void WriteDescriptorCmd(bool option, ushort descriptor, byte entry, Type valueType, object value)
        {
            byte typeCode;
            byte[] valueBytes;
            if (valueType == typeof(String))
            {
                typeCode = 9;
                valueBytes = Encoding.ASCII.GetBytes((string)value);
            }
            else if (valueType == typeof(int))
            {
                typeCode = 6;
                valueBytes = new byte[4];
                BinaryPrimitives.WriteInt32BigEndian(valueBytes, Convert.ToInt32(value));
            }
            else if (valueType == typeof(float))
            {
                typeCode = 8;
                valueBytes = new byte[4];
                BinaryPrimitives.WriteSingleBigEndian(valueBytes, Convert.ToSingle(value));
            }
            else if (valueType == typeof(short))
            {
                typeCode = 4;
                valueBytes = new byte[2];
                BinaryPrimitives.WriteInt16BigEndian(valueBytes, Convert.ToInt16(value));
            }
            else if (valueType == typeof(ushort))
            {
                typeCode = 5;
                valueBytes = new byte[2];
                BinaryPrimitives.WriteUInt16BigEndian(valueBytes, Convert.ToUInt16(value));
            }
            else
            {
                // Byte: written as BOOL / on-off type
                typeCode = (byte)MTBMessageParameterType.OnOffType;
                valueBytes = new byte[] { Convert.ToByte(value) };
            }

            byte[] data = new byte[4 + valueBytes.Length];
            data[0] = (byte)(descriptor >> 8);
            data[1] = (byte)descriptor;
            data[2] = entry;
            data[3] = typeCode;
            Array.Copy(valueBytes, 0, data, 4, valueBytes.Length);

            object oReturn;
            if (!m_CanPort.SendReadCan29Msg((short)m_CanNodeAddress, CONTROLLER_NODE_ADR, MSG_WRITE, DESCRIPTOR_CMD, DESCRIPTOR_SUB, data, out oReturn, m_CanProcID))
                log.ErrorFormat("Writing descriptor 0x{0:X4} entry 0x{1:X2} failed", descriptor, entry);
        }

        protected override void WriteDescriptorValue(bool option, ushort descriptor, byte entry, object value)
        {
            WriteDescriptorCmd(option, descriptor, entry, value.GetType(), value);
        }

        /// <summary>
        /// Raw descriptor answer, null when the read failed.
        /// </summary>
        private byte[] ReadDescriptor(ushort descriptor, ushort entry)
        {
            byte[] data = new byte[] { (byte)(descriptor >> 8), (byte)descriptor, (byte)entry };
            object oReturn;
            if (!m_CanPort.SendReadCan29Msg((short)m_CanNodeAddress, CONTROLLER_NODE_ADR, MSG_READ, DESCRIPTOR_CMD, DESCRIPTOR_SUB, data, out oReturn, m_CanProcID))
                return null;
            return oReturn as byte[];
        }

        private static object ConvertDescriptorValue(byte[] answer, Type valueType)
        {
            if (valueType == null)
                return answer;
            if (valueType == typeof(Byte))
                return answer[4];
            if (valueType == typeof(int))
                return MTBTool.ConvertCan29Long(answer, 4);
            if (valueType == typeof(String))
                return MTBTool.ConvertCan29String(answer, 4);
            return answer;
        }
        #endregion
    }
}
