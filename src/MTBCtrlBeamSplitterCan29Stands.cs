/*
 * Builds a beamsplitter changer element from a table of CAN29 descriptors keyed by integer, and
 * exposes it through the IGetReflectorEntries properties. The descriptor constructor first runs
 * the plain constructor. It then hands the whole table to MTBCtrlReflectorInfosCan29Stands for the
 * shared name, usage and order-number data, and picks out the ID and the reflection and
 * transmission values by key. Only after those fields are set does it pass itself to
 * MTBCreateUserComponents.Reflector and append the resulting XML to the device root's
 * configuration.
 */
using System.Collections;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Beamsplitter
	/// </summary>
	public class MTBCtrlBeamSplitterCan29Stands : MTBCtrlBeamSplitter, IGetReflectorEntries
	{
		/// <summary>
		/// Stays null unless the descriptor constructor got a non-null table.
		/// </summary>
		private MTBCtrlReflectorInfosCan29Stands m_BaseInfos = null;
		/// <summary>
		/// Each of these six values keeps 0 when its key is absent or its descriptor has another
		/// data type.
		/// </summary>
		private byte m_Refl = 0;
		private short m_ReflLow = 0;
		private short m_ReflHigh = 0;
		private byte m_Transm = 0;
		private short m_TransmLow = 0;
		private short m_TransmHigh = 0;

		public MTBCtrlBeamSplitterCan29Stands(MTBCtrlChanger changer, int position ):base(changer,position)
		{
		}
		/// <summary>
		/// A null table returns right after the base setup, which leaves m_BaseInfos null and
		/// writes no user-components XML.
		/// </summary>
		public MTBCtrlBeamSplitterCan29Stands(MTBCtrlChanger changer, int position, Hashtable descriptors ):this(changer,position)
		{
			if( descriptors == null )
				return;

			m_BaseInfos = new MTBCtrlReflectorInfosCan29Stands(descriptors);

			// Each read checks both that the key is present and the descriptor's data type. A
			// table value that is not an MTBCan29Descriptor makes the cast throw
			// InvalidCastException.
			if( descriptors.ContainsKey(17) && ((MTBCan29Descriptor)descriptors[17]).DataType==MTBCan29Descriptor.DescriptorDataType.tString )
				m_UniqueName = ((MTBCan29Descriptor)descriptors[17]).StringVal;
            // Set even when key 17 is absent, so m_sName takes the long name from the base infos
            // in every non-null case.
            m_sName = m_BaseInfos.LongName;

			// Keys 38 to 40 feed x26_Reflexion, x27_LowerReflexion and x28_UpperReflexion. Keys 41
			// to 43 feed x29_Transmission, x2A_LowerTransmission and x2B_UpperTransmission.
			if( descriptors.ContainsKey(38) && ((MTBCan29Descriptor)descriptors[38]).DataType == MTBCan29Descriptor.DescriptorDataType.tByte )
				m_Refl = ((MTBCan29Descriptor)descriptors[38]).ByteVal;
			if( descriptors.ContainsKey(39) && ((MTBCan29Descriptor)descriptors[39]).DataType==MTBCan29Descriptor.DescriptorDataType.tShort )
				m_ReflLow = ((MTBCan29Descriptor)descriptors[39]).ShortVal;
			if( descriptors.ContainsKey(40) && ((MTBCan29Descriptor)descriptors[40]).DataType==MTBCan29Descriptor.DescriptorDataType.tShort )
				m_ReflHigh = ((MTBCan29Descriptor)descriptors[40]).ShortVal;
			if( descriptors.ContainsKey(41) && ((MTBCan29Descriptor)descriptors[41]).DataType == MTBCan29Descriptor.DescriptorDataType.tByte )
				m_Transm = ((MTBCan29Descriptor)descriptors[41]).ByteVal;
			if( descriptors.ContainsKey(42) && ((MTBCan29Descriptor)descriptors[42]).DataType==MTBCan29Descriptor.DescriptorDataType.tShort )
				m_TransmLow = ((MTBCan29Descriptor)descriptors[42]).ShortVal;
			if( descriptors.ContainsKey(43) && ((MTBCan29Descriptor)descriptors[43]).DataType==MTBCan29Descriptor.DescriptorDataType.tShort )
				m_TransmHigh = ((MTBCan29Descriptor)descriptors[43]).ShortVal;

			// Runs after every field is assigned, so whatever Reflector reads from this object
			// already holds the descriptor values.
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
		/// These getters dereference m_BaseInfos, so they need an instance built from a non-null
		/// table.
		/// </summary>
		public string	x10_LongName { get { return m_BaseInfos.LongName; } }
		public string	x11_ID {  get { return m_UniqueName; } }
		public string	x12_Usage { get { return m_BaseInfos.Usage; } }
		public string	x13_ModuleType { get { return "Beamsplitter"; } }
		public string	x14_Ordernumber { get { return m_BaseInfos.OrderNumber; } }
		public string	x15_ShortName1 { get { return m_BaseInfos.ShortName1; } }
		public string	x16_ShortName2 { get { return m_BaseInfos.ShortName2; } }
		public float	x20_Magnification { get { return 0; } }
		public string	x21_Contrast { get { return null; } }
		/// <summary>
		/// The beamsplitter reports its transmission range through x2A and x2B, so these two return
		/// 0. The contrast class does the reverse.
		/// </summary>
		public short	x22_LowerTransmission { get { return 0; } }
		public short	x23_UpperTransmission { get { return 0; } }
		public sbyte	x24_PixelShiftX { get { return 0; } }
		public sbyte	x25_PixelShiftY { get { return 0; } }
		public byte		x26_Reflexion { get { return m_Refl; } }
		public short	x27_LowerReflexion { get { return m_ReflLow; } }
		public short	x28_UpperReflexion { get { return m_ReflHigh; } }
		public byte		x29_Transmission { get { return m_Transm; } }
		/// <summary>
		/// No excitation, splitter or emission bands are reported here, so all four band sets
		/// return 0.
		/// </summary>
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
		public short	x2A_LowerTransmission { get { return m_TransmLow; } }
		public short	x2B_UpperTransmission { get { return m_TransmHigh; } }
		#endregion
	}
}
