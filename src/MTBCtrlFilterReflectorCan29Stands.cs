/*
 * Wraps a filter position of a changer as an IGetReflectorEntries element built from CAN29
 * descriptors. Only the shared name data from MTBCtrlReflectorInfosCan29Stands and the ID under
 * key 17 are read. Every numeric entry returns 0, and x21_Contrast returns null. As in the other
 * descriptor constructors, the XML from MTBCreateUserComponents.Reflector is appended to the
 * device root's configuration only after these fields are set.
 */
using System.Collections;

namespace ZENLELIO.MTB.MicControl
{
	public class MTBCtrlFilterReflectorCan29Stands : MTBCtrlChangerElement, IGetReflectorEntries
	{
		/// <summary>
		/// Stays null when the element is built with the two-argument constructor or a null table.
		/// The string getters below then throw NullReferenceException.
		/// </summary>
		private MTBCtrlReflectorInfosCan29Stands m_BaseInfos = null;

		public MTBCtrlFilterReflectorCan29Stands(MTBCtrlChanger changer, int position ):base(changer,position)
		{
		}

		public MTBCtrlFilterReflectorCan29Stands(MTBCtrlChanger changer, int position, Hashtable descriptors ):this(changer,position)
		{
			// Returns before any XML is produced, so this constructor writes nothing to the user
			// components file for such an element.
			if( descriptors == null )
				return;

			m_BaseInfos = new MTBCtrlReflectorInfosCan29Stands(descriptors);

			// A missing key 17, or one holding a non-string descriptor, leaves m_UniqueName as the
			// base class set it.
			if( descriptors.ContainsKey(17) && ((MTBCan29Descriptor)descriptors[17]).DataType==MTBCan29Descriptor.DescriptorDataType.tString )
				m_UniqueName = ((MTBCan29Descriptor)descriptors[17]).StringVal;
            // Set from the long name even when key 17 is absent.
            m_sName = m_BaseInfos.LongName;

			// Reflector receives this object after the ID and name are set.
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
		public string	x10_LongName { get { return m_BaseInfos.LongName; } }
		public string	x11_ID { get { return m_UniqueName; } }
		public string	x12_Usage { get { return m_BaseInfos.Usage; } }
		/// <summary>
		/// This fixed string separates filter entries from the "Beamsplitter" and "Contrast"
		/// entries of the sibling classes.
		/// </summary>
		public string	x13_ModuleType { get { return "Filter"; } }
		public string	x14_Ordernumber { get { return m_BaseInfos.OrderNumber; } }
		public string	x15_ShortName1 { get { return m_BaseInfos.ShortName1; } }
		public string	x16_ShortName2 { get { return m_BaseInfos.ShortName2; } }
		public float	x20_Magnification { get { return 0; } }
		/// <summary>
		/// Returns null rather than a contrast name, since a filter carries no contrast method.
		/// </summary>
		public string	x21_Contrast { get { return null; } }
		public short	x22_LowerTransmission { get { return 0; } }
		public short	x23_UpperTransmission { get { return 0; } }
		public sbyte	x24_PixelShiftX { get { return 0; } }
		public sbyte	x25_PixelShiftY { get { return 0; } }
		public byte		x26_Reflexion { get { return 0; } }
		public short	x27_LowerReflexion { get { return 0; } }
		public short	x28_UpperReflexion { get { return 0; } }
		public byte		x29_Transmission { get { return 0; } }
		/// <summary>
		/// Filters report no band data here, so all four excitation, splitter and emission sets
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
		public short	x2A_LowerTransmission { get { return 0; } }
		public short	x2B_UpperTransmission { get { return 0; } }
		#endregion
	}
}
