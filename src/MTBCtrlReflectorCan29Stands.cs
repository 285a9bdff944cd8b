/*
 * Builds a filter-cube reflector entry from a Hashtable of CAN29 descriptors and presents it
 * through IGetReflectorEntries. Text fields come from a shared MTBCtrlReflectorInfosCan29Stands
 * parsed from the same table. Up to four wavelength groups of five values are read from
 * consecutive 16-key blocks, and features and the unique name come from fixed keys. BuildName then
 * runs, and a user-component XML entry is appended to the configuration. The twenty per-group
 * getters index into the stored wavelength array and return 0 when a group is absent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBCtrlReflectorCan29Stands : MTBCtrlReflector, IGetReflectorEntries
    {
        /// <summary>
        /// Set only by the descriptor constructor with a non-null table. The long-name, usage,
        /// order-number and short-name getters rely on it.
        /// </summary>
        private MTBCtrlReflectorInfosCan29Stands m_BaseInfos;

        public MTBCtrlReflectorCan29Stands(MTBCtrlChanger changer, int position)
            : base(changer, position)
        {
        }

        /// <summary>
        /// Field order matters here: names, wavelength areas, features and unique name are all set
        /// before BuildName and before the XML is generated from this object.
        /// </summary>
        public MTBCtrlReflectorCan29Stands(MTBCtrlChanger changer, int position, Hashtable descriptors)
            : this(changer, position)
        {
            // A null table leaves everything at defaults and writes no XML entry.
            if (descriptors == null)
                return;

            m_BaseInfos = new MTBCtrlReflectorInfosCan29Stands(descriptors);
            // Copies the parsed names into the base reflector fields.
            m_ShortName1 = m_BaseInfos.ShortName1;
            m_LongName = m_BaseInfos.LongName;

            List<MTBReflectorWavelengthArea> wlaList = new List<MTBReflectorWavelengthArea>();

            // Group i reads keys 48 + 16i through 52 + 16i. Group 0 uses 48..52 and group 3 uses
            // 96..100.
            for (int i = 0; i < 4;  i++)
            {
                // Reset on every pass, so a missing or wrongly typed key in one group reads as 0
                // instead of carrying over the previous group's value.
                UInt16 excitationLow = 0, excitationHigh = 0, beamSplitter = 0, emissionLow = 0, emissionHigh = 0;

                Int32 descript = 48 + i * 16; // Wavelength 1
                if (descriptors.ContainsKey(descript) && ((MTBCan29Descriptor)descriptors[descript]).DataType == MTBCan29Descriptor.DescriptorDataType.USHORT)
                    excitationLow = ((MTBCan29Descriptor)descriptors[descript]).UShortVal;

                descript = 49 + i * 16; // Wavelength 2
                if (descriptors.ContainsKey(descript) && ((MTBCan29Descriptor)descriptors[descript]).DataType == MTBCan29Descriptor.DescriptorDataType.USHORT)
                    excitationHigh = ((MTBCan29Descriptor)descriptors[descript]).UShortVal;

                descript = 50 + i * 16; // Wavelength 3
                if (descriptors.ContainsKey(descript) && ((MTBCan29Descriptor)descriptors[descript]).DataType == MTBCan29Descriptor.DescriptorDataType.USHORT)
                    beamSplitter = ((MTBCan29Descriptor)descriptors[descript]).UShortVal;

                descript = 51 + i * 16; // Wavelength 4
                if (descriptors.ContainsKey(descript) && ((MTBCan29Descriptor)descriptors[descript]).DataType == MTBCan29Descriptor.DescriptorDataType.USHORT)
                    emissionLow = ((MTBCan29Descriptor)descriptors[descript]).UShortVal;

                descript = 52 + i * 16; // Wavelength 5
                if (descriptors.ContainsKey(descript) && ((MTBCan29Descriptor)descriptors[descript]).DataType == MTBCan29Descriptor.DescriptorDataType.USHORT)
                    emissionHigh = ((MTBCan29Descriptor)descriptors[descript]).UShortVal;

                // The first group whose five values are all zero ends the scan. Later groups are
                // never read, even if they hold data, so the list is always a contiguous prefix of
                // groups.
                if ((excitationLow == 0) && (excitationHigh == 0) && (beamSplitter == 0) && (emissionLow == 0) && (emissionHigh == 0))
                    break;

                wlaList.Add(new MTBReflectorWavelengthArea((Int16)excitationLow, (Int16)excitationHigh, (Int16)beamSplitter, (Int16)emissionLow, (Int16)emissionHigh));
            }

            // An empty list is stored as null, not as an empty array. A non-null array therefore
            // always holds at least one element, which the group-1 getters rely on.
            if (wlaList.Count > 0)
                m_WavelengthAreas = wlaList.ToArray();
            else
                m_WavelengthAreas = null;

            // The byte is cast straight to MTBReflectorFeatures, so its bits map one-to-one onto
            // the enum values.
            if (descriptors.ContainsKey(101) && ((MTBCan29Descriptor)descriptors[101]).DataType == MTBCan29Descriptor.DescriptorDataType.BOOL)
                m_Features = (MTBReflectorFeatures)((MTBCan29Descriptor)descriptors[101]).ByteVal;

            if (descriptors.ContainsKey(17) && ((MTBCan29Descriptor)descriptors[17]).DataType == MTBCan29Descriptor.DescriptorDataType.CHAR)
                m_UniqueName = ((MTBCan29Descriptor)descriptors[17]).StringVal;

            // Called after names, wavelength areas, features and unique name are in place.
            BuildName();

            // The generator receives this object, so it runs last.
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

        public string x13_ModuleType
        {
            get { return "Reflector"; }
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
        /// Magnification and the transmission and reflection entries up to group 1 are constant
        /// values for a reflector.
        /// </summary>
        public float x20_Magnification
        {
            get { return 0f; }
        }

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
        /// <summary>
        /// Group 1 only needs the null check: any non-null array has at least one element.
        /// </summary>
        public ushort x30_ExcLow1
        {
            get 
            {
                // Null means no wavelength groups were found, and this is reported as 0.
                if (m_WavelengthAreas == null)
                    return 0;

                if (m_WavelengthAreas[0] == null)
                    return 0;

                return (ushort)m_WavelengthAreas[0].ExcitationLow; 
            }
        }

        public ushort x31_ExcHigh1
        {
            get
            {
                if (m_WavelengthAreas == null)
                    return 0;

                if (m_WavelengthAreas[0] == null)
                    return 0;

                return (ushort)m_WavelengthAreas[0].ExcitationHigh;
            }
        }

        public ushort x32_Splitter1
        {
            get
            {
                if (m_WavelengthAreas == null)
                    return 0;

                if (m_WavelengthAreas[0] == null)
                    return 0;

                return (ushort)m_WavelengthAreas[0].BeamSplitter; 
            }
        }

        public ushort x33_EmisLow1
        {
            get
            {
                if (m_WavelengthAreas == null)
                    return 0;

                if (m_WavelengthAreas[0] == null)
                    return 0;

                return (ushort)m_WavelengthAreas[0].EmissionLow; 
            }
        }

        public ushort x34_EmisHigh1
        {
            get
            {
                if (m_WavelengthAreas == null)
                    return 0;

                if (m_WavelengthAreas[0] == null)
                    return 0;

                return (ushort)m_WavelengthAreas[0].EmissionHigh; 
            }
        }

        /// <summary>
        /// Group 2 and above also check the length, because the array can be shorter when the scan
        /// stopped at an all-zero group.
        /// </summary>
        public ushort x40_ExcLow2
        {
            get
            {
                if (m_WavelengthAreas == null || m_WavelengthAreas.Length < 2)
                    return 0;

                if (m_WavelengthAreas[1] == null)
                    return 0;

                return (ushort)m_WavelengthAreas[1].ExcitationLow; 
            }
        }

        public ushort x41_ExcHigh2
        {
            get
            {
                if (m_WavelengthAreas == null || m_WavelengthAreas.Length < 2)
                    return 0;

                if (m_WavelengthAreas[1] == null)
                    return 0;

                return (ushort)m_WavelengthAreas[1].ExcitationHigh;
            }
        }

        public ushort x42_Splitter2
        {
            get
            {
                if (m_WavelengthAreas == null || m_WavelengthAreas.Length < 2)
                    return 0;

                if (m_WavelengthAreas[1] == null)
                    return 0;

                return (ushort)m_WavelengthAreas[1].BeamSplitter; 
            }
        }

        public ushort x43_EmisLow2
        {
            get
            {
                if (m_WavelengthAreas == null || m_WavelengthAreas.Length < 2)
                    return 0;

                if (m_WavelengthAreas[1] == null)
                    return 0;

                return (ushort)m_WavelengthAreas[1].EmissionLow; 
            }
        }

        public ushort x44_EmisHigh2
        {
            get
            {
                if (m_WavelengthAreas == null || m_WavelengthAreas.Length < 2)
                    return 0;

                if (m_WavelengthAreas[1] == null)
                    return 0;

                return (ushort)m_WavelengthAreas[1].EmissionHigh;
            }
        }

        /// <summary>
        /// Needs at least three groups. For example, with two groups stored, Length is 2 and this
        /// returns 0.
        /// </summary>
        public ushort x50_ExcLow3
        {
            get
            {
                if (m_WavelengthAreas == null || m_WavelengthAreas.Length < 3)
                    return 0;

                if (m_WavelengthAreas[2] == null)
                    return 0;

                return (ushort)m_WavelengthAreas[2].ExcitationLow; 
            }
        }

        public ushort x51_ExcHigh3
        {
            get
            {
                if (m_WavelengthAreas == null || m_WavelengthAreas.Length < 3)
                    return 0;

                if (m_WavelengthAreas[2] == null)
                    return 0;

                return (ushort)m_WavelengthAreas[2].ExcitationHigh;
            }
        }

        public ushort x52_Splitter3
        {
            get
            {
                if (m_WavelengthAreas == null || m_WavelengthAreas.Length < 3)
                    return 0;

                if (m_WavelengthAreas[2] == null)
                    return 0;

                return (ushort)m_WavelengthAreas[2].BeamSplitter; 
            }
        }

        public ushort x53_EmisLow3
        {
            get
            {
                if (m_WavelengthAreas == null || m_WavelengthAreas.Length < 3)
                    return 0;

                if (m_WavelengthAreas[2] == null)
                    return 0;

                return (ushort)m_WavelengthAreas[2].EmissionLow; 
            }
        }

        public ushort x54_EmisHigh3
        { 
            get
            {
                if (m_WavelengthAreas == null || m_WavelengthAreas.Length < 3)
                    return 0;

                if (m_WavelengthAreas[2] == null)
                    return 0;

                return (ushort)m_WavelengthAreas[2].EmissionHigh;
            }
        }

        /// <summary>
        /// Needs all four groups, which is the most the constructor loop can produce.
        /// </summary>
        public ushort x60_ExcLow4
        {
            get
            {
                if (m_WavelengthAreas == null || m_WavelengthAreas.Length < 4)
                    return 0;

                if (m_WavelengthAreas[3] == null)
                    return 0;

                return (ushort)m_WavelengthAreas[3].ExcitationLow; 
            }
        }

        public ushort x61_ExcHigh4
        {
            get
            {
                if (m_WavelengthAreas == null || m_WavelengthAreas.Length < 4)
                    return 0;

                if (m_WavelengthAreas[3] == null)
                    return 0;

                return (ushort)m_WavelengthAreas[3].ExcitationHigh;
            }
        }

        public ushort x62_Splitter4
        {
            get
            {
                if (m_WavelengthAreas == null || m_WavelengthAreas.Length < 4)
                    return 0;

                if (m_WavelengthAreas[3] == null)
                    return 0;

                return (ushort)m_WavelengthAreas[3].BeamSplitter; 
            }
        }

        public ushort x63_EmisLow4
        {
            get
            {
                if (m_WavelengthAreas == null || m_WavelengthAreas.Length < 4)
                    return 0;

                if (m_WavelengthAreas[3] == null)
                    return 0;

                return (ushort)m_WavelengthAreas[3].EmissionLow; 
            }
        }

        public ushort x64_EmisHigh4
        {
            get
            {
                if (m_WavelengthAreas == null || m_WavelengthAreas.Length < 4)
                    return 0;

                if (m_WavelengthAreas[3] == null)
                    return 0;

                return (ushort)m_WavelengthAreas[3].EmissionHigh; 
            }
        }

        /// <summary>
        /// Returns the feature flags as the same raw byte read from key 101, or 0 when that key was
        /// missing.
        /// </summary>
        public byte x65_Features
        {
            get { return (byte)m_Features; }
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
