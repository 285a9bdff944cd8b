using System;
using System.Xml;
using CZCANSRVLib;
using System.Collections;
using System.Reflection;
using log4net;

using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Changerclass for reflector changer
	/// </summary>
	public class MTBCtrlReflectorChangerCan29Stands : MTBCtrlChangerCan29Stands, IMTBReflectorChanger
	{

	#region Construction and Initializing

		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="device"> device pointer </param>
		public MTBCtrlReflectorChangerCan29Stands(MTBCtrlDevice device) : 
			base(device)
		{
            m_DescriptorEntries = new Hashtable();
        }

	#endregion

        /// <summary>
        /// Descriptor entries come in one at a time, keyed by the entry byte at index 2. The
        /// reflector is rebuilt only once entry 0x11, the ID, arrives, so that entry must come
        /// last.
        /// </summary>
        protected void DescriptorChanged(short position, byte[] msgBytes)
        {
            m_DescriptorEntries[((int)msgBytes[2])] = new MTBCan29Descriptor(msgBytes);
            // dataset is completed after the ID
            if(msgBytes[2] == 0x11)
            {
                string sID    = ((MTBCan29Descriptor)m_DescriptorEntries[0x11]).StringVal;
                // Applications at version 0.806 or lower build only from the ID and XML lookup,
                // with no stand descriptor data.
                if(m_Device.ApplicationVersion <= 0.806f)
                {
                    CreateReflectorType(null, sID, null, position, false);
                    return;
                }
                string sType = "None";
                if(m_DescriptorEntries.ContainsKey(0x13))
                    sType = ((MTBCan29Descriptor)m_DescriptorEntries[0x13]).StringVal;
                CreateReflectorType(sType, sID, m_DescriptorEntries, position, true);
            }
        }

        protected bool CreateReflectorType(string reflType, string id, Hashtable descriptorEntries, short position, bool readAdditionalEntries)
        {
            // first try to find component with the serial number in xml
            // it is then used instead of can descriptor (if there)
            XmlNode nodeRef = null;
            if(id != null)
            {
                // These placeholder IDs are mapped to an empty ID before the XML lookup.
                if(id == "Reflector.000000-0000-000" || id == "Reflector.none")
                    id = String.Empty;
                nodeRef = Device.Root.Configuration.ReadXMLComponentsNode(
                    "MTBComponents_Reflectors.xml", "Reflector", id);
            }

            MTBCtrlChangerElement newElem = null;

            if (nodeRef != null)
            {
                newElem = CreateElementFromXML(position, nodeRef);

                if (newElem != null && readAdditionalEntries && newElem is MTBCtrlReflector) // read long name
                {
                    // Try to get LongName from Stand-Descriptor
                    MTBCtrlReflector refl = (MTBCtrlReflector)newElem;
                    
                    // During InitFromHardware, CreateReflectorType is called without entries, so
                    // the long name is read from the stand directly. 5377 + position is that
                    // position's descriptor address.
                    if(descriptorEntries == null || !descriptorEntries.ContainsKey(0x10))
                    {
                        byte[] messageBytes = (byte[])((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(true, (UInt16)(5377 + position), 0x10, null);
                        refl.LongName = MTBTool.ConvertCan29String(messageBytes, 4);
                    }
                    else
                        refl.LongName = ((MTBCan29Descriptor)descriptorEntries[0x10]).StringVal;
                    
                    refl.BuildName();
                }
            }
            else if(descriptorEntries != null)
            {
                // reflType is only dereferenced when there is no XML match and entries exist.
                // Callers then always pass a type, "None" by default.
                switch (reflType.Trim().ToLower())
                {
                    case "reflector":
                        newElem = new MTBCtrlReflectorCan29Stands(this, position, descriptorEntries);
                        break;
                    case "none":
                        newElem = new MTBCtrlChangerElementCan29Stands(this, position, descriptorEntries);
                        break;
                    case "contrast":
                        newElem = new MTBCtrlContrastCan29Stands(this, position, descriptorEntries);
                        break;
                    case "optovar":
                        newElem = new MTBCtrlOptovarCan29Stands(this, position, descriptorEntries);
                        break;
                    case "filter":
                        newElem = new MTBCtrlFilterReflectorCan29Stands(this, position, descriptorEntries);
                        break;
                    case "beamsplitter":
                        newElem = new MTBCtrlBeamSplitterCan29Stands(this, position, descriptorEntries);
                        break;
                    default:
                        if(log.IsErrorEnabled) 
                            log.Error("Reflector element with unknown type '" + reflType + "' could not be created.");
                        break;
                }
            }

            if(newElem != null)
            {
                OnElementChanged(newElem, true);
                return true;
            }
            return false;
        }

        protected override void AnalyseMessage(CZCom_MessageType msgType, Int16 destAddr, Int16 sourceAddr,
			Int16 cmdClass, Int16 cmdNr, Int16 cmdSubNr, Int16 PID, object message)
		{
			byte[] msgBytes = null;
			// The base call handles position, status and error messages first. This override adds
			// only the descriptor entry sub-command.
			base.AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
			if (message != DBNull.Value)
				msgBytes = (byte[])message;

			// check message type and command 
			if ( msgType != CZCom_MessageType.CZCOM_MSG_TYPE_DATA
				|| sourceAddr != (short)((MTBCtrlCanPortDevice)m_Device).CanNodeAddress
                || (cmdNr != (int)Command.Read.SelectedPosition_Can29Stands_Changer && cmdNr != (int)Command.Write.GotoPosition_Can29Stands_Changer))
				return;


			switch (cmdClass)
			{
                case (short)CommandClass.ACCESS_REQ:
                    switch (cmdSubNr)
                    {
                        // 7 / 5 : descriptor entry
                        case 5:
                        {
                            object[] data = MTBTool.ConvertCan29Data(msgBytes, typeof(Int16), typeof(byte));
                            if (cmdNr == (int)Command.Write.GotoPosition_Can29Stands_Changer)
                            {
                                // Only descriptor addresses 5377 to 5386 are handled, which map to
                                // positions 0 to 9. Other addresses are ignored.
                                switch ((Int16)data[0])
                                {
                                    case 5377:
                                    case 5378:
                                    case 5379:
                                    case 5380:
                                    case 5381:
                                    case 5382:
                                    case 5383:
                                    case 5384:
                                    case 5385:
                                    case 5386:
                                        break;
                                    default:
                                        return;
                                }
                                DescriptorChanged((short)((Int16)data[0] - 5377), msgBytes);
                            }
                            break;
                        }
                    }
                    break;
                    // ErrorCode and SetDataPtRsp are also handled in base class

			}
		}

		/// <summary>
		/// read descriptor entries, to automatically set position of first element
		/// or complete string "FilterName (AddInfo)" can be combined by this values
		/// will be used later.
		/// </summary>
		public override bool InitFromHardware()
		{
			if (!base.InitFromHardware())
				return false;

			try
			{
				// In simulation no descriptors are read, and elements come from the base
				// configuration.
				if(!Device.Simulated)
				{
					for(short i=0; i<m_MaxPosition; i++)
					{
						UInt16 sendId = (UInt16)(5377 + i);

						byte[] messageBytes = 
							(byte[])((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(
							true, sendId, 0x11, null);

						string firstID	= MTBTool.ConvertCan29String(messageBytes, 4);
						// An XML entry matching the ID takes priority. The other descriptors are
						// read only when none is found.
						if(CreateReflectorType(null, firstID, null, i, true))
							continue; //no need to add additional descriptor data
						else
						{
							// The table is shared with DescriptorChanged, so it is cleared for
							// each position to keep entries from one position out of the next.
							m_DescriptorEntries.Clear();
							m_DescriptorEntries[0x11] = new MTBCan29Descriptor(messageBytes);

							// read the other descriptor entries
							ushort[] descriptorArray = { 0x10, 0x12, 0x13, 0x14,
													   0x15, 0x16 }; 
							// 0x11 is the ID, we already read
							for(int j=0; j<descriptorArray.Length; j++)
							{
								messageBytes = 
                                    (byte[])((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(
									true, sendId, descriptorArray[j], null);

								m_DescriptorEntries[(int)descriptorArray[j]] = new MTBCan29Descriptor(messageBytes);
							}

							// now read additional data, depending on the type
							String sType = ((MTBCan29Descriptor)m_DescriptorEntries[0x13]).StringVal;

							switch (sType.Trim().ToLower())
							{
								case "reflector":
									for(int j=0; j<4; j++)
									{
										for(int h=0; h<5; h++)
										{
											// Keys are 0x30 + 16*j + h. For example, j=1 and h=2
											// gives 0x42, which covers four groups of five
											// entries.
											ushort key = (ushort)(48+j*16+h);    // 0x30 fix + available excitations

											messageBytes = 
                                                (byte[])((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(
												true, sendId, key, null);

											m_DescriptorEntries[(int)key] = new MTBCan29Descriptor(messageBytes);
										}
									}

									messageBytes = 
                                        (byte[])((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(
										true, sendId, 0x65, null);
									m_DescriptorEntries[0x65] = new MTBCan29Descriptor(messageBytes);
									break;

								case "contrast":
									for (int j = 0; j<5; j++)
									{
										messageBytes = 
                                            (byte[])((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(
											true, sendId, (ushort)(0x21+j), null);
										m_DescriptorEntries[0x21+j] = new MTBCan29Descriptor(messageBytes);
									}
									break;

								case "optovar":
									messageBytes = 
                                        (byte[])((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(
									   true, sendId, 0x20, null);
									m_DescriptorEntries[0x20] = new MTBCan29Descriptor(messageBytes);
									break;

								case "beamsplitter":
									for (int j = 0; j<6; j++)
									{
										messageBytes = 
                                            (byte[])((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(
											true, sendId, (ushort)(0x26+j), null);
										m_DescriptorEntries[0x26+j] = new MTBCan29Descriptor(messageBytes);
									}
									break;

								case "none":
								case "filter":
									// do nothing
									break;

								default:
                                    if (log.IsErrorEnabled)
                                    {
                                        log.Error("Reflector element with unknown type '" + sType + "' could not be read.");
                                    }
									break;
							}
							// The ID is null here, so the XML lookup is skipped and the element is
							// built from the descriptors only.
							if(!CreateReflectorType(sType, null, m_DescriptorEntries, i, false) && log.IsErrorEnabled)
                                log.Error("Error: Not possible to create reflector at position " + i);
						}
					}
				}
			}
			catch (Exception e)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errInitFromHW"),
					MTBExceptionCode.HardwareFailure, e);
			}

			return true;
		}

		/// <summary>
		/// test if changer element has changed
		/// </summary>
		/// <param name="elem">element of changer</param>
		/// <param name="enableEvents">Raise event when value has changed</param>
		public override void OnElementChanged(MTBCtrlChangerElement elem, bool enableEvents)
		{
			//If there is a new optovar in our reflector-changer, update its magn. parameters
			if(elem != null && elem.Position + 1 > 0 && elem.Position + 1 == m_Position)
			{
                // First of all, update the systems total magnification
				// to force the system magnification update 
				double dPrevOptovarMagn = 1.0F;
				// An element that is not an optovar counts as magnification 1, which removes any
				// previous optovar factor. Position is zero-based, while m_Position is one-based.
				double magnification = 1.0F;
				// The total is rebased by dividing out the old optovar factor. For example, total
				// 50 with old factor 2.5 and new factor 1.6 gives 50 / 2.5 * 1.6 = 32.
				lock (MagnificationParametersSynchronizer)
				{
					dPrevOptovarMagn = m_MagnificationParameters.OptovarMagnification;
					if ( elem is MTBCtrlOptovar)
						magnification = ((MTBCtrlOptovar)elem).Magnification;

                    // new total magnification :			
					double newMagn = (m_MagnificationParameters.TotalMagnification / dPrevOptovarMagn) * magnification;
					// assign new total magnification
					m_MagnificationParameters.TotalMagnification = newMagn;
					// assign new optovar magnification
					m_MagnificationParameters.OptovarMagnification = magnification;
                
					// report new total magnification value
					base.UpdateTotalMagnification(m_MagnificationParameters);
				}
			}
			
			base.OnElementChanged (elem, enableEvents);
		}

		/// <summary>
		/// called by monitoring
		/// </summary>
		public override void OnPositionChanged(int nPosition)
		{
            // not to update elements if the parameter does not change
			if ( nPosition == m_Position )
				return;

			// The base class updates m_Position first, so later lookups see the new position.
			base.OnPositionChanged(nPosition);

			// update the totalmagnification only for valid position
			// While nPosition is changing, TotalMagnification is in invalid state
			if(nPosition >= 0)
			{
				// total magnification is calculated from the system magnification by the following formula:
				// totalMagn = systemMagn / prevOptovarMagn * newOptovarMagn
				// So we need to update the totalMagnification parameter to the new totalMagnification of the system

				// keep the current optovar magnification stored to recalculate the total system magnification
				double dPrevOptovarMagn = 1.0F;
				double magnification = 1.0F;
				lock (MagnificationParametersSynchronizer)
				{
					dPrevOptovarMagn = m_MagnificationParameters.OptovarMagnification;
					// m_Elements is zero-based, so position n maps to index n-1. Position 0 has no
					// element and uses a factor of 1.
					if ( nPosition > 0 && (m_Elements[nPosition-1] is MTBCtrlOptovar))
						magnification = ((MTBCtrlOptovar)m_Elements[nPosition-1]).Magnification;

					// totalMagn = systemMagn / prevOptovarMagn * newOptovarMagn
					double newMagn = (m_MagnificationParameters.TotalMagnification / dPrevOptovarMagn) * magnification;

					// assign new total magnification
					m_MagnificationParameters.TotalMagnification = newMagn;
					// assign new optovar magnification
					m_MagnificationParameters.OptovarMagnification = magnification;

					// report new total magnification value
					base.UpdateTotalMagnification(m_MagnificationParameters);
				}
			}
		}

		/// <summary>
		/// Called from other devices to reports the new total magnification value
		/// </summary>
		/// <param name="magnParams">magnification parameters. Containing revolver reflectors and optovar magnification.</param>
		public override void UpdateTotalMagnification(MagnificationParameters magnParams)
		{
			// calculate magnifications
			double magnification = 1.0F;
			// Incoming parameters have no optovar factor applied, so it is multiplied in rather
			// than rebased.
			lock (MagnificationParametersSynchronizer)
			{
				// find magn. of current positioned optovar element
				if (m_Position > 0 && (m_Elements[m_Position-1] is MTBCtrlOptovar))
					magnification = ((MTBCtrlOptovar)m_Elements[m_Position-1]).Magnification;

				// Update total magnification with the possibly changed optovar magnification
				magnParams.TotalMagnification = magnParams.TotalMagnification * magnification;
				magnParams.OptovarMagnification = magnification;
				base.UpdateTotalMagnification(magnParams);
			}
		}

		protected Hashtable m_DescriptorEntries;

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
