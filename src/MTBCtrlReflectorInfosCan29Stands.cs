using System;
using System.Collections;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Names, usage and order number of a reflector-type position, from its descriptor table
	/// (entry -> MTBCan29Descriptor): 0x10 long name, 0x12 usage, 0x14 order number, 0x15/0x16
	/// short names. A missing entry gives an empty string.
	/// </summary>
	public class MTBCtrlReflectorInfosCan29Stands
	{
		public MTBCtrlReflectorInfosCan29Stands(Hashtable descriptors)
		{
			m_LongName = ReadString(descriptors, 0x10);
			m_Usage = ReadString(descriptors, 0x12);
			m_OrderNumber = ReadString(descriptors, 0x14);
			m_ShortName1 = ReadString(descriptors, 0x15);
			m_ShortName2 = ReadString(descriptors, 0x16);
		}

		private static string ReadString(Hashtable descriptors, int entry)
		{
			if (!descriptors.ContainsKey(entry))
				return String.Empty;
			return ((MTBCan29Descriptor)descriptors[entry]).StringVal;
		}

		public string LongName
		{
			get { return m_LongName; }
		}

		public string ShortName1
		{
			get { return m_ShortName1; }
		}

		public string ShortName2
		{
			get { return m_ShortName2; }
		}

		public string Usage
		{
			get { return m_Usage; }
		}

		public string OrderNumber
		{
			get { return m_OrderNumber; }
		}

		private string m_LongName;
		private string m_ShortName1;
		private string m_ShortName2;
		private string m_Usage;
		private string m_OrderNumber;
	}
}
