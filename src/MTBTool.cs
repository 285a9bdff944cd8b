using System;
using System.Collections.Generic;
using System.Text;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Conversions of CAN29 payloads: big-endian numbers, IEEE single floats in the same order,
    /// ASCII strings up to the end of the payload or a 0 byte.
    /// </summary>
    public static class MTBTool
    {
        #region Builder

        /// <summary>
        /// Concatenates byte, short, int, uint, float, string (ASCII, no terminator) and byte[]
        /// values into one payload.
        /// </summary>
        public static byte[] ConvertCan29Data(params object[] values)
        {
            List<byte> data = new List<byte>();
            foreach (object value in values)
            {
                if (value is byte)
                    data.Add((byte)value);
                else if (value is short)
                    AddBigEndian(data, (ushort)(short)value, 2);
                else if (value is int)
                    AddBigEndian(data, (uint)(int)value, 4);
                else if (value is uint)
                    AddBigEndian(data, (uint)value, 4);
                else if (value is float)
                    AddBigEndian(data, (uint)BitConverter.SingleToInt32Bits((float)value), 4);
                else if (value is string)
                    data.AddRange(Encoding.ASCII.GetBytes((string)value));
                else if (value is byte[])
                    data.AddRange((byte[])value);
                else
                    throw new ArgumentException("Type not convertible to CAN29 data: " + value.GetType());
            }
            return data.ToArray();
        }

        private static void AddBigEndian(List<byte> data, uint value, int size)
        {
            for (int i = size - 1; i >= 0; i--)
                data.Add((byte)(value >> (8 * i)));
        }

        #endregion

        #region Parser

        /// <summary>
        /// Splits a payload into typed values, in order from offset 0; a string takes the rest.
        /// </summary>
        public static object[] ConvertCan29Data(byte[] data, params Type[] types)
        {
            object[] values = new object[types.Length];
            int offset = 0;
            for (int i = 0; i < types.Length; i++)
            {
                values[i] = ConvertCan29Data(data, offset, types[i]);
                offset += (types[i] == typeof(String)) ? data.Length - offset : SizeOf(types[i]);
            }
            return values;
        }

        /// <summary>
        /// One typed value at offset.
        /// </summary>
        public static object ConvertCan29Data(byte[] data, int offset, Type type)
        {
            if (type == typeof(Byte))
                return data[offset];
            if (type == typeof(Int16))
                return ConvertCan29Short(data, offset);
            if (type == typeof(Int32))
                return ConvertCan29Long(data, offset);
            if (type == typeof(UInt32))
                return ConvertCan29ULong(data, offset);
            if (type == typeof(UInt64))
                return ((ulong)ConvertCan29ULong(data, offset) << 32) | ConvertCan29ULong(data, offset + 4);
            if (type == typeof(Single))
                return ConvertCan29Float(data, offset);
            if (type == typeof(String))
                return ConvertCan29String(data, offset);
            throw new ArgumentException("Type not convertible from CAN29 data: " + type);
        }

        private static int SizeOf(Type type)
        {
            if (type == typeof(Byte))
                return 1;
            if (type == typeof(Int16))
                return 2;
            if (type == typeof(UInt64))
                return 8;
            return 4;   // Int32, UInt32, Single
        }

        public static short ConvertCan29Short(byte[] data, int offset)
        {
            return (short)((data[offset] << 8) | data[offset + 1]);
        }

        public static int ConvertCan29Long(byte[] data, int offset)
        {
            return (int)ConvertCan29ULong(data, offset);
        }

        public static uint ConvertCan29ULong(byte[] data, int offset)
        {
            return ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3];
        }

        public static float ConvertCan29Float(byte[] data, int offset)
        {
            return BitConverter.Int32BitsToSingle(ConvertCan29Long(data, offset));
        }

        /// <summary>
        /// ASCII text from offset up to the end or the first 0 byte.
        /// </summary>
        public static string ConvertCan29String(byte[] data, int offset)
        {
            int end = Array.IndexOf(data, (byte)0, offset);
            if (end < 0)
                end = data.Length;
            return Encoding.ASCII.GetString(data, offset, end - offset);
        }

        /// <summary>
        /// ASCII text up to the first 0 byte.
        /// </summary>
        public static string ByteArrayToString(byte[] data)
        {
            return ConvertCan29String(data, 0);
        }

        #endregion
    }
}
