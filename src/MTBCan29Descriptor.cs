namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// One descriptor entry as the stand sends it: [0..1] descriptor id, [2] entry, [3] data
	/// type code, [4..] value (big-endian; strings ASCII up to the end or a 0 byte).
	/// </summary>
	public class MTBCan29Descriptor
	{
		/// <summary>
		/// Data type codes on the wire; tShort/tString are the other spellings of SHORT/CHAR.
		/// </summary>
		public enum DescriptorDataType : byte
		{
			BOOL = 1,
			tByte = 2,
			tSByte = 3,
			SHORT = 4,
			tShort = SHORT,
			USHORT = 5,
			LONG = 6,
			ULONG = 7,
			FLOAT = 8,
			CHAR = 9,
			tString = CHAR
		}

		public MTBCan29Descriptor(byte[] message)
		{
			m_Message = message;
		}

		public DescriptorDataType DataType
		{
			get { return (DescriptorDataType)m_Message[3]; }
		}

		public string StringVal
		{
			get { return MTBTool.ConvertCan29String(m_Message, 4); }
		}

		public byte ByteVal
		{
			get { return m_Message[4]; }
		}

		public sbyte SByteVal
		{
			get { return unchecked((sbyte)m_Message[4]); }
		}

		public short ShortVal
		{
			get { return MTBTool.ConvertCan29Short(m_Message, 4); }
		}

		public ushort UShortVal
		{
			get { return unchecked((ushort)MTBTool.ConvertCan29Short(m_Message, 4)); }
		}

		public float FloatVal
		{
			get { return MTBTool.ConvertCan29Float(m_Message, 4); }
		}

		private byte[] m_Message;
	}
}
