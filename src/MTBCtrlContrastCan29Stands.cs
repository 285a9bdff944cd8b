/*
 * Builds a contrast changer element from a table of CAN29 descriptors and exposes it through the
 * IGetReflectorEntries properties. The descriptor constructor hands the table to
 * MTBCtrlReflectorInfosCan29Stands for the shared name data. It then reads, by key, the ID, the
 * contrast method, a transmission range and an X and Y pixel shift. Last, it passes itself to
 * MTBCreateUserComponents.Reflector and appends that XML to the device root's configuration.
 */
using System;
using System.Collections;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Contrastcomponent
	/// </summary>
	public class MTBCtrlContrastCan29Stands : MTBCtrlContrast, IGetReflectorEntries
	{
		/// <summary>
		/// Null when the element is built without descriptors. The name, usage and order-number
		/// getters dereference it.
		/// </summary>
		private MTBCtrlReflectorInfosCan29Stands m_BaseInfos = null;
		/// <summary>
		/// These four keep 0 when their key is missing or their descriptor has another data type.
		/// </summary>
		private short m_TransmLow = 0;
		private short m_TransmHigh = 0;
		private sbyte m_PixShiftX = 0;
		private sbyte m_PixShiftY = 0;

		public MTBCtrlContrastCan29Stands(MTBCtrlChanger changer, int position ):base(changer,position)
		{
		}
		public MTBCtrlContrastCan29Stands(MTBCtrlChanger changer, int position, Hashtable descriptors ):this(changer,position)
		{
			// Returning here leaves m_BaseInfos null and writes no user-components XML.
			if( descriptors == null )
				return;

			m_BaseInfos = new MTBCtrlReflectorInfosCan29Stands(descriptors);

			if( descriptors.ContainsKey(17) && ((MTBCan29Descriptor)descriptors[17]).DataType==MTBCan29Descriptor.DescriptorDataType.tString )
				m_UniqueName = ((MTBCan29Descriptor)descriptors[17]).StringVal;
            // Assigned whether or not key 17 was present.
            m_sName = m_BaseInfos.LongName;

			// Trailing spaces and commas are cut before Enum.Parse, so a value ending in ", " is
			// parsed without them. A string naming no MTBContrastTypes member makes Enum.Parse
			// throw ArgumentException, which ends the constructor before any XML is written.
			if( descriptors.ContainsKey(33) && ((MTBCan29Descriptor)descriptors[33]).DataType==MTBCan29Descriptor.DescriptorDataType.tString )
				m_ContrastMethod = (MTBContrastTypes)Enum.Parse(typeof(MTBContrastTypes),((MTBCan29Descriptor)descriptors[33]).StringVal.TrimEnd(new char[]{' ',','}));

			// Keys 34 and 35 give x22 and x23, and keys 36 and 37 give the signed pixel shifts x24
			// and x25.
			if( descriptors.ContainsKey(34) && ((MTBCan29Descriptor)descriptors[34]).DataType==MTBCan29Descriptor.DescriptorDataType.tShort )
				m_TransmLow = ((MTBCan29Descriptor)descriptors[34]).ShortVal;
			if( descriptors.ContainsKey(35) && ((MTBCan29Descriptor)descriptors[35]).DataType==MTBCan29Descriptor.DescriptorDataType.tShort )
				m_TransmHigh = ((MTBCan29Descriptor)descriptors[35]).ShortVal;
			if( descriptors.ContainsKey(36) && ((MTBCan29Descriptor)descriptors[36]).DataType==MTBCan29Descriptor.DescriptorDataType.tSByte )
				m_PixShiftX = ((MTBCan29Descriptor)descriptors[36]).SByteVal;
			if( descriptors.ContainsKey(37) && ((MTBCan29Descriptor)descriptors[37]).DataType==MTBCan29Descriptor.DescriptorDataType.tSByte )
				m_PixShiftY = ((MTBCan29Descriptor)descriptors[37]).SByteVal;

			// Comes after every field is set, so whatever Reflector reads sees the parsed contrast
			// method, range and shifts.
			string xmlData = MTBCreateUserComponents.Reflector(this);
			MTBCreateUserComponents.AddToUserComponentsFile(m_Changer.Device.Root.Configuration, xmlData);
		}

		public MTBCtrlReflectorInfosCan29Stands BaseInfos
		{
			get
			{
				return m_BaseInfos;
			}
		}

		#region IGetReflectorEntries
		/// <summary>
		/// Needs an instance built from a non-null table, since m_BaseInfos is otherwise null.
		/// </summary>
		public string	x10_LongName { get { return m_BaseInfos.LongName; } }
		public string	x11_ID { get { return m_UniqueName; } }
		public string	x12_Usage { get { return m_BaseInfos.Usage; } }
		public string	x13_ModuleType { get { return "Contrast"; } }
		public string	x14_Ordernumber { get { return m_BaseInfos.OrderNumber; } }
		public string	x15_ShortName1 { get { return m_BaseInfos.ShortName1; } }
		public string	x16_ShortName2 { get { return m_BaseInfos.ShortName2; } }
		public float	x20_Magnification { get { return 0; } }
		/// <summary>
		/// When key 33 is absent or not a string, this reports whatever m_ContrastMethod holds from
		/// the base class.
		/// </summary>
		public string	x21_Contrast { get { return m_ContrastMethod.ToString(); } }
		public short	x22_LowerTransmission { get { return m_TransmLow; } }
		public short	x23_UpperTransmission { get { return m_TransmHigh; } }
		public sbyte	x24_PixelShiftX { get { return m_PixShiftX; } }
		public sbyte	x25_PixelShiftY { get { return m_PixShiftY; } }
		/// <summary>
		/// Reflection and the single transmission byte belong to the beamsplitter, so a contrast
		/// element reports 0 for them.
		/// </summary>
		public byte		x26_Reflexion { get { return 0; } }
		public short	x27_LowerReflexion { get { return 0; } }
		public short	x28_UpperReflexion { get { return 0; } }
		public byte		x29_Transmission { get { return 0; } }
		public ushort	x30_ExcLow1 { get { return 0; } }
		public ushort	x31_ExcHigh1 { get { return 0; } }
		public ushort	x32_Splitter1 { get { return 0; } }
		public ushort	x33_EmisLow1 { get { return 0; } }
		public ushort	x34_EmisHigh1 { get { return 0; } }
		public ushort	x40_ExcLow2 { get { return 0; } }
		public ushort	x41_ExcHigh2 { get { return 0; } }
		public ushort	x42_Splitter2 { get { return 0; } }
		public ushort	x43_EmisLow2 { get { return 0; } }
		public ushort	x44_EmisHigh2 { get { return 0; } }
		public ushort	x50_ExcLow3 { get { return 0; } }
		public ushort	x51_ExcHigh3 { get { return 0; } }
		public ushort	x52_Splitter3 { get { return 0; } }
		public ushort	x53_EmisLow3 { get { return 0; } }
		public ushort	x54_EmisHigh3 { get { return 0; } }
		public ushort	x60_ExcLow4 { get { return 0; } }
		public ushort	x61_ExcHigh4 { get { return 0; } }
		public ushort	x62_Splitter4 { get { return 0; } }
		public ushort	x63_EmisLow4 { get { return 0; } }
		public ushort	x64_EmisHigh4 { get { return 0; } }
		public byte		x65_Features { get { return 0; } }
		/// <summary>
		/// Contrast elements report their transmission range through x22 and x23, so the x2A and
		/// x2B pair returns 0.
		/// </summary>
		public short	x2A_LowerTransmission { get { return 0; } }
		public short	x2B_UpperTransmission { get { return 0; } }
		#endregion
	}
}
