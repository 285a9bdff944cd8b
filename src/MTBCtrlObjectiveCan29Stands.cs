/*
 * Builds an objective entry for one changer position from a table of CAN29 descriptors and exposes
 * the values through the read-only IGetObjectiveEntries properties. The descriptor constructor
 * reads each field from a key derived from the position, but only when the key exists and carries
 * the expected data type. Otherwise the field keeps its default. After reading, it generates a
 * user-component XML entry from the filled-in object and appends it to the device configuration.
 * Update later refreshes only the immersion, contrast and DIC prism fields from a newer table.
 */
using System;
using System.Collections.Generic;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBCtrlObjectiveCan29Stands : MTBCtrlObjective, IGetObjectiveEntries
    {
        /// <summary>
        /// Category, cover slip limits and transmission limits are assigned only by the descriptor
        /// constructor. They stay at null or zero for objects built by the other two constructors.
        /// </summary>
        private string m_Category;
        private float m_CoverSlipMax;
        private float m_CoverSlipMin;
        /// <summary>
        /// Transmission limits come from descriptor keys 28 and 29 above the position base: the
        /// high value from 28, the low value from 29.
        /// </summary>
        private short m_TransmLow;
        private short m_TransmHigh;
        /// <summary>
        /// Raw byte read from descriptor key 129 + position. It stays 0 unless that key is present
        /// with type BOOL, or unless the copy constructor sets it.
        /// </summary>
        private byte m_TLDicPrismType;

        public MTBCtrlObjectiveCan29Stands(MTBCtrlChanger changer, int position)
            : base(changer, position)
        {
        }

        /// <summary>
        /// Copies the base objective from source, then sets the DIC prism byte to 100. No other
        /// field declared here is copied from source.
        /// </summary>
        public MTBCtrlObjectiveCan29Stands(MTBCtrlChanger changer, int position, MTBCtrlObjective source)
            : base(changer, position, source)
        {
            m_TLDicPrismType = 100;
        }

        /// <summary>
        /// Chains to the plain constructor, so the base fields are set up before any descriptor is
        /// read. Each lookup is skipped silently when the key is missing or has a different data
        /// type.
        /// </summary>
        public MTBCtrlObjectiveCan29Stands(MTBCtrlChanger changer, int position, Dictionary<int, MTBCan29Descriptor> descriptors)
            : this(changer, position)
        {
            // With no table, the object keeps its defaults and no user-component XML is generated
            // or written.
            if (descriptors == null)
                return;

            // Each position owns a block of 16 keys starting at 16 + position * 16. Position 0
            // uses 16..29 and position 2 uses 48..61; offset +0 of the block holds the name.
            Int32 descript = 16 + position * 16;
            if (descriptors.ContainsKey(descript))
            {
                if (descriptors[descript].DataType == MTBCan29Descriptor.DescriptorDataType.CHAR)
                    m_sName = descriptors[descript].StringVal;
            }

            descript = 17 + position * 16;
            if (descriptors.ContainsKey(descript))
            {
                if (descriptors[descript].DataType == MTBCan29Descriptor.DescriptorDataType.CHAR)
                    m_OrderNumber = descriptors[descript].StringVal;
            }

            descript = 18 + position * 16;
            if (descriptors.ContainsKey(descript))
            {
                if (descriptors[descript].DataType == MTBCan29Descriptor.DescriptorDataType.FLOAT)
                    m_Magnification = Math.Round(descriptors[descript].FloatVal, 2);
            }

            descript = 19 + position * 16;
            if (descriptors.ContainsKey(descript))
            {
                if (descriptors[descript].DataType == MTBCan29Descriptor.DescriptorDataType.FLOAT)
                    m_Aperture = Math.Round(descriptors[descript].FloatVal, 2);
            }

            descript = 20 + position * 16;
            if (descriptors.ContainsKey(descript))
            {
                if (descriptors[descript].DataType == MTBCan29Descriptor.DescriptorDataType.CHAR)
                {
                    String immersion = descriptors[descript].StringVal;
                    // An empty string leaves the current immersion type unchanged rather than
                    // being parsed.
                    if (immersion != String.Empty)
                    {
                        // Trailing spaces and commas are trimmed and the parse ignores case.
                        // Enum.Parse throws if the remaining text names no enum member, and a
                        // comma-separated list combines several members.
                        m_ImmersionType = (ZENLELIO.MTB.Api.MTBObjectiveImmersionTypes)Enum.Parse(typeof(ZENLELIO.MTB.Api.MTBObjectiveImmersionTypes),
                                                                                                  immersion.TrimEnd(' ', ','), true);
                    }
                }
            }

            descript = 21 + position * 16;
            if (descriptors.ContainsKey(descript))
            {
                if (descriptors[descript].DataType == MTBCan29Descriptor.DescriptorDataType.CHAR)
                {
                    String contrast = descriptors[descript].StringVal;
                    if (contrast != String.Empty)
                    {
                        m_ContrastMethod = (ZENLELIO.MTB.Api.MTBContrastTypes)Enum.Parse(typeof(ZENLELIO.MTB.Api.MTBContrastTypes),
                                                                                             contrast.TrimEnd(' ', ','), true);
                    }
                }
            }

            descript = 22 + position * 16;
            if (descriptors.ContainsKey(descript))
            {
                if (descriptors[descript].DataType == MTBCan29Descriptor.DescriptorDataType.USHORT)
                    m_WorkingDistance = descriptors[descript].UShortVal;
            }

            descript = 23 + position * 16;
            if (descriptors.ContainsKey(descript))
            {
                if (descriptors[descript].DataType == MTBCan29Descriptor.DescriptorDataType.CHAR)
                    m_UniqueName = descriptors[descript].StringVal;
            }

            descript = 24 + position * 16;
            if (descriptors.ContainsKey(descript))
            {
                if (descriptors[descript].DataType == MTBCan29Descriptor.DescriptorDataType.CHAR)
                {
                    String features = descriptors[descript].StringVal;
                    if (features != String.Empty)
                    {
                        m_Features = (ZENLELIO.MTB.Api.MTBObjectiveFeatures)Enum.Parse(typeof(ZENLELIO.MTB.Api.MTBObjectiveFeatures),
                                                                                          features.TrimEnd(' ', ','), true);
                    }
                }
            }

            descript = 25 + position * 16;
            if (descriptors.ContainsKey(descript))
            {
                if (descriptors[descript].DataType == MTBCan29Descriptor.DescriptorDataType.CHAR)
                    m_Category = descriptors[descript].StringVal;
            }

            descript = 26 + position * 16;
            if (descriptors.ContainsKey(descript))
            {
                // Unlike magnification and aperture, the cover slip limits are stored without
                // rounding.
                if (descriptors[descript].DataType == MTBCan29Descriptor.DescriptorDataType.FLOAT)
                    m_CoverSlipMax = descriptors[descript].FloatVal;
            }

            descript = 27 + position * 16;
            if (descriptors.ContainsKey(descript))
            {
                if (descriptors[descript].DataType == MTBCan29Descriptor.DescriptorDataType.FLOAT)
                    m_CoverSlipMin = descriptors[descript].FloatVal;
            }

            descript = 28 + position * 16;
            if (descriptors.ContainsKey(descript))
            {
                if (descriptors[descript].DataType == MTBCan29Descriptor.DescriptorDataType.SHORT)
                    m_TransmHigh = descriptors[descript].ShortVal;
            }

            descript = 29 + position * 16;
            if (descriptors.ContainsKey(descript))
            {
                if (descriptors[descript].DataType == MTBCan29Descriptor.DescriptorDataType.SHORT)
                    m_TransmLow = descriptors[descript].ShortVal;
            }

            // This key does not use the 16-key block: it counts up by one per position. Position 0
            // reads key 129 and position 3 reads key 132.
            descript = 129 + position;
            if (descriptors.ContainsKey(descript))
            {
                if (descriptors[descript].DataType == MTBCan29Descriptor.DescriptorDataType.BOOL)
                    m_TLDicPrismType = descriptors[descript].ByteVal;
            }

            // The generator receives this object, so it runs only after every descriptor field has
            // been read. The same XML text is appended to the configuration and kept on the
            // object.
            String createdUserXML = MTBCreateUserComponents.Objective(this);
            MTBCreateUserComponents.AddToUserComponentsFile(m_Changer.Device.Root.Configuration, createdUserXML);
            m_sConfigurationXML = createdUserXML;
        }

        /// <summary>
        /// Re-reads only immersion (block offset +4), contrast (+5) and the DIC prism key, using
        /// the stored m_Position. Every other field keeps the value set at construction, and a null
        /// table changes nothing.
        /// </summary>
        public void Update(Dictionary<int, MTBCan29Descriptor> descriptors)
        {
            if (descriptors == null)
                return;

            Int32 descript = 20 + m_Position * 16;
            if (descriptors.ContainsKey(descript))
            {
                if (descriptors[descript].DataType == MTBCan29Descriptor.DescriptorDataType.CHAR)
                {
                    String immersion = descriptors[descript].StringVal;
                    // As in the constructor, an empty string keeps the previous immersion type.
                    if (immersion != String.Empty)
                        m_ImmersionType = (ZENLELIO.MTB.Api.MTBObjectiveImmersionTypes)Enum.Parse(typeof(ZENLELIO.MTB.Api.MTBObjectiveImmersionTypes), 
                                                                                                     immersion.TrimEnd(' ', ','), true);
                }
            }

            descript = 21 + m_Position * 16;
            if (descriptors.ContainsKey(descript))
            {
                if (descriptors[descript].DataType == MTBCan29Descriptor.DescriptorDataType.CHAR)
                {
                    String contrast = descriptors[descript].StringVal;
                    if (contrast != String.Empty)
                    {
                        m_ContrastMethod = (ZENLELIO.MTB.Api.MTBContrastTypes)Enum.Parse(typeof(ZENLELIO.MTB.Api.MTBContrastTypes), 
                                                                                            contrast.TrimEnd(' ', ','), true);
                    }
                }
            }

            descript = 129 + m_Position;
            if (descriptors.ContainsKey(descript))
            {
                if (descriptors[descript].DataType == MTBCan29Descriptor.DescriptorDataType.BOOL)
                    m_TLDicPrismType = descriptors[descript].ByteVal;
            }
        }

        #region IGetObjectiveEntries Members

        /// <summary>
        /// Read-only views of the stored fields. Apart from the casts and enum names below, each
        /// returns its field as is.
        /// </summary>
        public string xn9_Category
        {
            get { return m_Category; }
        }

        public string xn0_Name
        {
            get { return m_sName; }
        }

        public string xn7_ID
        {
            get { return m_UniqueName; }
        }

        public short xnD_LowerTransmission
        {
            get { return m_TransmLow; }
        }

        public float xnA_CoverSlipThicknessMax
        {
            get { return m_CoverSlipMax; }
        }

        public string xn5_Contrast
        {
            // Enum ToString gives the member name, or the numeric value when no single member
            // matches.
            get { return m_ContrastMethod.ToString(); }
        }

        public short xnC_UpperTransmission
        {
            get { return m_TransmHigh; }
        }

        public float xn3_Aperture
        {
            // Stored as a rounded double and narrowed to float here.
            get { return (float)m_Aperture; }
        }

        public float xn2_Magnification
        {
            get { return (float)m_Magnification; }
        }

        public float xnB_CoverSlipThicknessMin
        {
            get { return m_CoverSlipMin; }
        }

        public string xn4_Immersion
        {
            get { return m_ImmersionType.ToString(); }
        }

        public ushort xn6_WorkingDistance
        {
            // Narrowed to ushort. The constructor only ever fills this from a USHORT descriptor.
            get { return (ushort)m_WorkingDistance; }
        }

        public string xn8_Features
        {
            get { return m_Features.ToString(); }
        }

        public string xn1_OrderID
        {
            get { return m_OrderNumber; }
        }

        public byte x8n_DICPrism
        {
            get { return m_TLDicPrismType; }
        }

        #endregion
    }
}
