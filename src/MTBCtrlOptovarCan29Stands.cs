/*
 * Builds an optovar entry from a Hashtable of CAN29 descriptors and presents it through
 * IGetReflectorEntries, the same interface the reflector entries use. Shared text fields such as
 * names, usage and order number come from a MTBCtrlReflectorInfosCan29Stands built from the same
 * table. Unique name and magnification are read directly from fixed keys. After reading, a
 * reflector-style user-component XML entry is generated and appended to the configuration. Every
 * filter, transmission and reflection property returns a constant zero or null.
 */
using System;
using System.Collections;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBCtrlOptovarCan29Stands : MTBCtrlOptovar, IGetReflectorEntries
    {
        /// <summary>
        /// Set only when the descriptor constructor receives a non-null table. The getters that
        /// read through it depend on that.
        /// </summary>
        private MTBCtrlReflectorInfosCan29Stands m_BaseInfos;

        public MTBCtrlOptovarCan29Stands(MTBCtrlChanger changer, int position)
            : base(changer, position)
        {
        }

        /// <summary>
        /// Chains to the plain constructor first. Each key below is used only when it is present
        /// and its descriptor has the expected data type.
        /// </summary>
        public MTBCtrlOptovarCan29Stands(MTBCtrlChanger changer, int position, Hashtable descriptors)
            : this(changer, position)
        {
            // A null table leaves m_BaseInfos unset and writes no XML entry.
            if (descriptors == null)
                return;

            // Parses the shared text fields from the same table, so the long name assigned below
            // is available right away.
            m_BaseInfos = new MTBCtrlReflectorInfosCan29Stands(descriptors);

            // Unlike the objective's position-based keys, this table uses fixed keys: 17 for the
            // unique name and 32 for magnification.
            if (descriptors.ContainsKey(17) && ((MTBCan29Descriptor)descriptors[17]).DataType == MTBCan29Descriptor.DescriptorDataType.CHAR)
                m_UniqueName = ((MTBCan29Descriptor)descriptors[17]).StringVal;

            // The base name is taken from the parsed long name, not from a separate descriptor.
            m_sName = m_BaseInfos.LongName;

            if (descriptors.ContainsKey(32) && ((MTBCan29Descriptor)descriptors[32]).DataType == MTBCan29Descriptor.DescriptorDataType.FLOAT)
            {
                // Rounded to two decimals. For example, 1.2549 becomes 1.25.
                m_Magnification = System.Math.Round(((MTBCan29Descriptor)descriptors[32]).FloatVal, 2);
            }

            // Uses the reflector XML generator, passing this object after all of its fields are
            // set.
            String createdUserXML = MTBCreateUserComponents.Reflector(this);
            MTBCreateUserComponents.AddToUserComponentsFile(m_Changer.Device.Root.Configuration, createdUserXML);
        }

        public MTBCtrlReflectorInfosCan29Stands BaseInfos
        {
            get { return m_BaseInfos; }
        }

        #region IGetReflectorEntries Members

        public string x10_LongName
        {
            get { return m_BaseInfos.LongName; }
        }

        public string x11_ID
        {
            get { return m_UniqueName; }
        }

        public string x12_Usage
        {
            get { return m_BaseInfos.Usage; }
        }

        /// <summary>
        /// Fixed text that separates optovar entries from reflector entries sharing the same
        /// interface.
        /// </summary>
        public string x13_ModuleType
        {
            get { return "Optovar"; }
        }

        public string x14_Ordernumber
        {
            get { return m_BaseInfos.OrderNumber; }
        }

        public string x15_ShortName1
        {
            get { return m_BaseInfos.ShortName1; }
        }

        public string x16_ShortName2
        {
            get { return m_BaseInfos.ShortName2; }
        }

        /// <summary>
        /// Stored as a rounded double and narrowed to float.
        /// </summary>
        public float x20_Magnification
        {
            get { return (float)m_Magnification; }
        }

        /// <summary>
        /// From here on, every entry returns a constant null or 0.
        /// </summary>
        public string x21_Contrast
        {
            get { return null; }
        }

        public short x22_LowerTransmission
        {
            get { return 0; }
        }

        public short x23_UpperTransmission
        {
            get { return 0; }
        }

        public sbyte x24_PixelShiftX
        {
            get { return 0; }
        }

        public sbyte x25_PixelShiftY
        {
            get { return 0; }
        }

        public byte x26_Reflexion
        {
            get { return 0; }
        }

        public short x27_LowerReflexion
        {
            get { return 0; }
        }

        public short x28_UpperReflexion
        {
            get { return 0; }
        }

        public byte x29_Transmission
        {
            get { return 0; }
        }

        public ushort x30_ExcLow1
        {
            get { return 0; }
        }

        public ushort x31_ExcHigh1
        {
            get { return 0; }
        }

        public ushort x32_Splitter1
        {
            get { return 0; }
        }

        public ushort x33_EmisLow1
        {
            get{ return 0; }
        }

        public ushort x34_EmisHigh1
        {
            get{ return 0; }
        }

        public ushort x40_ExcLow2
        {
            get { return 0; }
        }

        public ushort x41_ExcHigh2
        {
            get{ return 0; }
        }

        public ushort x42_Splitter2
        {
            get { return 0; }
        }

        public ushort x43_EmisLow2
        {
            get { return 0; }
        }

        public ushort x44_EmisHigh2
        {
            get { return 0; }
        }

        public ushort x50_ExcLow3
        {
            get{ return 0; }
        }

        public ushort x51_ExcHigh3
        {
            get { return 0; }
        }

        public ushort x52_Splitter3
        {
            get { return 0; }
        }

        public ushort x53_EmisLow3
        {
            get { return 0; }
        }

        public ushort x54_EmisHigh3
        {
            get { return 0; }
        }

        public ushort x60_ExcLow4
        {
            get { return 0; }
        }

        public ushort x61_ExcHigh4
        {
            get { return 0; }
        }

        public ushort x62_Splitter4
        {
            get{ return 0; }
        }

        public ushort x63_EmisLow4
        {
            get{ return 0; }
        }

        public ushort x64_EmisHigh4
        {
            get { return 0; }
        }

        public byte x65_Features
        {
            get { return 0; }
        }

        public short x2A_LowerTransmission
        {
            get { return 0; }
        }

        public short x2B_UpperTransmission
        {
            get { return 0; }
        }

        #endregion
    }
}
