/*
 * Drives an objective changer on a CAN stand and keeps the shared magnification values in step
 * with the objective in the light path. InitFromHardware reads descriptor slots for each position
 * into m_DescriptorEntries and passes them to CreateObjectiveType. That method builds the element
 * from the XML objective list or, failing that, from the raw descriptors. AnalyseMessage sends
 * later descriptor notifications through DescriptorChanged into the same path. OnElementChanged,
 * OnPositionChanged and UpdateTotalMagnification edit the magnification parameters under
 * MagnificationParametersSynchronizer and then hand them to the base class.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Xml;

using log4net;

using CZCANSRVLib;

using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
	public class MTBCtrlObjectiveChangerCan29Stands : MTBCtrlChangerCan29Stands, IMTBObjectiveChanger
	{
		/// <summary>
		/// Set only from the optional HasOilStop element in InitFromXML, where it is also compared
		/// with the earlier configuration to detect a hardware change.
		/// </summary>
		bool m_HasOilStop;
		protected bool m_OilStopActive;
		/// <summary>
		/// Hides the inherited field of the same name, so the methods of this class read and write
		/// this dictionary. Keys are descriptor slot numbers, such as 0x17 + 16 * position, or 0x81
		/// + position for the optional slot.
		/// </summary>
		new protected Dictionary<int, MTBCan29Descriptor> m_DescriptorEntries;


		public MTBCtrlObjectiveChangerCan29Stands(MTBCtrlDevice device)
			: base(device)
		{
			this.m_HasOilStop = false;
			this.m_OilStopActive = false;
			m_DescriptorEntries = new Dictionary<int, MTBCan29Descriptor>();
		}

		//---------------------------------------------------------------------
		//
		//---------------------------------------------------------------------

		#region IMTBObjectiveChanger Members

		public event MTBObjectiveChangerOilStopChangedHandler MTBOilStopChangedEvent = null;

		/// <summary>
		/// Each subscriber gets its own fire-and-forget call, and a subscriber whose dispatch
		/// throws is removed and its exception traced. Looping over the GetInvocationList array
		/// lets the loop unsubscribe without disturbing the iteration. After construction,
		/// m_OilStopActive changes only through the OilStopActive setter.
		/// </summary>
		public void OnOilStopChanged( bool state )
		{
			// ------  handle event, only if optical state was changed
			if (state == this.m_OilStopActive)
				return;

			if (MTBOilStopChangedEvent != null)
			{
				foreach (MTBObjectiveChangerOilStopChangedHandler del in MTBOilStopChangedEvent.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForget(m_UniqueName, del, state);
					}
					catch (Exception ex)
					{
						MTBOilStopChangedEvent -= del;
						AsyncHelper.TraceEventException(ex, MTBOilStopChangedEvent);
					}
				}
			}
		}


		protected void DescriptorChanged(byte[] msgBytes)
		{
			// Byte 2 is the slot number, and dividing it by 16 and subtracting 1 gives the
			// zero-based position. For example, slot 0x27 (39) gives 39 / 16 - 1 = 1.
			short position = (short)(msgBytes[2] / 16 - 1);

			MTBCan29Descriptor desc = new MTBCan29Descriptor(msgBytes);
			m_DescriptorEntries[msgBytes[2]] = desc;
			// The remainder test picks out offset 23 (0x17), the slot whose descriptor holds the
			// type string at byte 4. For slot 39 it gives 39 - 1 * 16 = 23. Other slots are only
			// stored.
			if (msgBytes[2] - position * 16 == 23)      // Objective has arrived
			{
				// Read typeid
				string objTypeString = MTBTool.ConvertCan29String(msgBytes, 4);
				// An id the XML does not know makes CreateObjectiveType return false, so the
				// objective is rebuilt from the descriptors stored so far.
				if (!CreateObjectiveType(objTypeString, m_DescriptorEntries, position))
					CreateObjectiveType(null, m_DescriptorEntries, position);
			}
		}


		/// <summary>
		/// A null id builds the objective from the raw descriptors. Returns false when an id is
		/// unknown to the XML, or when the descriptors produce no element.
		/// </summary>
		protected bool CreateObjectiveType(string id, Dictionary<int, MTBCan29Descriptor> descriptorEntries, short position)
		{
			XmlNode objectiveNode = null;

			if (id != null)
			{
				// These two ids are looked up as an empty id. If that finds no node, id is still
				// non-null, so the descriptor branch is skipped and false is returned, and the
				// caller then retries with null.
				if ((id == "Objective.000000-0000-000") || (id == "Objective.none"))
				{
					id = String.Empty;
				}
				objectiveNode = m_Device.Root.Configuration.ReadXMLComponentsNode("MTBComponents_Objectives.xml", "Objective", id);
			}

			MTBCtrlChangerElement elem = null;
			if (objectiveNode != null)
			{
				elem = this.CreateElementFromXML(position, objectiveNode);
				
				// An XML objective is wrapped in MTBCtrlObjectiveCan29Stands at the same position
				// and refreshed from the descriptors. Any other element type from the XML is
				// published unchanged.
				if ( elem is MTBCtrlObjective )
				{
					MTBCtrlObjectiveCan29Stands objective = new MTBCtrlObjectiveCan29Stands(this, position, (elem as MTBCtrlObjective));
					objective.Update(descriptorEntries);
					elem = objective;
				}
			}
			else if (id == null && descriptorEntries != null)
			{
				elem = new MTBCtrlObjectiveCan29Stands(this, position, descriptorEntries);
			}

			if (elem != null)
			{
				// The override below also recomputes magnification when the element sits at the
				// selected position.
				OnElementChanged(elem, true);
				return true;
			}
			return false;
		}




		protected override void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr,
											short cmdClass, short cmdNr, short cmdSubNr, short PID, Object message)
		{
			byte[] msgBytes = null;

			// The base class gets every message first, and the filter below only limits what this
			// class adds.
			base.AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
			if (message != System.DBNull.Value)
				msgBytes = (byte[])message;

			// only handle info messages from the own CAN node with command 0xA0 or 0xA1
			if ((msgType != CZCom_MessageType.CZCom_MsgType_Info) || 
				(sourceAddr != ((MTBCtrlCanPortDevice)m_Device).CanNodeAddress) 
				||( (cmdNr != (int)Command.Read.SelectedPosition_Can29Stands_Changer)&&(cmdNr != (int)Command.Write.GotoPosition_Can29Stands_Changer)))
				return;
			
			if (cmdClass == (short)CommandClass.ACCESS_REQ)
			{
				if (cmdSubNr == 0x05)
				{
					object[] pars;
					pars = MTBTool.ConvertCan29Data(msgBytes, typeof(Int16), typeof(Byte));
					if (cmdNr == (int)Command.Write.GotoPosition_Can29Stands_Changer)
					{
						Int16 nSession = (Int16)pars[0];

						// The first converted value is compared with the same 0x1410 session value
						// that InitFromHardware passes to ReadDescriptorCmd. Only goto-position
						// requests with sub-number 0x05 and this value reach DescriptorChanged.
						if (nSession == 0x1410)
						{
							DescriptorChanged(msgBytes);
						}
					}
				}
			}
		}

		#endregion // Methods of IMTBObjectiveChanger

		#region IMTBUserInterface Members

		public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
		{
			if (log.IsDebugEnabled)
				log.Debug("InitFromXML");
			
			base.InitFromXML(node, toCompare);

			try
			{
				XmlNode hasOilStopNode = node["HasOilStop"];
				if (hasOilStopNode != null)
				{
					// Boolean.Parse accepts only true or false text, in any case. Other text
					// throws and is rethrown as a configuration-file MTBException; a missing
					// element leaves the flag false.
					this.m_HasOilStop = Boolean.Parse(hasOilStopNode.InnerXml);
				}
			}
			catch (Exception ex)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.MTBCfgFileExcpt, ex, "ObjectiveChangerCan29Stands \"" + Name + "\"");
			}

			/*
			 * check for hardware configuration change
			 */
			if (toCompare != null)
			{
				// A change already flagged by the base class is kept; otherwise a different
				// HasOilStop value flags one. toCompare must be of this class for the cast to
				// succeed.
				if (base.ConfigurationHasChanged == false)
				{
					if (this.m_HasOilStop != ((MTBCtrlObjectiveChangerCan29Stands)toCompare).m_HasOilStop)
						base.ConfigurationHasChanged = true;
				}
			}
		}

		public override bool InitFromHardware()
		{
			if (base.InitFromHardware() == false)
				return false;

			try
			{
				// A simulated device reads nothing and creates no objectives here, but the method
				// still returns true.
				if (!m_Device.Simulated)
				{
					// For each position i, the slots i*16 + 0x17, 0x14 and 0x15 are read first.
					// For example, i = 2 reads 0x37, 0x34 and 0x35. The type string comes from the
					// 0x17 slot.
					for (short i = 0; i < m_MaxPosition; i++)
					{
						int nSlot = 0x17 + (i * 16);
						byte[] message = (Byte[])((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(true, 0x1410, (byte)nSlot);
						m_DescriptorEntries[nSlot] = new MTBCan29Descriptor(message);
						string objTypeString = MTBTool.ConvertCan29String(message, 4);

						nSlot = 0x14 + (i * 16);
						message = (Byte[])((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(true, 0x1410, (byte)nSlot);
						m_DescriptorEntries[nSlot] = new MTBCan29Descriptor(message);

						nSlot = 0x15 + (i * 16);
						message = (Byte[])((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(true, 0x1410, (byte)nSlot);
						m_DescriptorEntries[nSlot] = new MTBCan29Descriptor(message);

						try
						{
							nSlot = 0x81 + i;
							// Slot 0x81 + i is optional: a null result or any exception leaves it
							// out and the loop goes on.
							object oMessage = ((MTBCtrlCan29Device)m_Device).TryReadDescriptorCmd(true, true, 0x1410, (byte)nSlot);
							if (oMessage != null)
                            {
                                message = (Byte[])oMessage;
                                m_DescriptorEntries[nSlot] = new MTBCan29Descriptor(message);
							}
						}
						catch
						{
						}

						// Create objective object
						if (CreateObjectiveType(objTypeString, m_DescriptorEntries, i) == false)
						{
							//--- objective not known
							// read the remaining descriptors
							for (int nOffset = 16; nOffset <= 29; nOffset++)
							{
								if (nOffset == 20 || nOffset == 21 || nOffset == 23)  // these descriptors were read before
									continue;

								// Offsets 16 to 29 cover the rest of the block. For i = 2 these
								// are slots 48 to 61, minus 52, 53 and 55.
								nSlot = (i * 16) + nOffset;
								message = (Byte[])((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(true, 0x1410, (byte)nSlot);
								m_DescriptorEntries[nSlot] = new MTBCan29Descriptor(message);
							}

							// create objective
							if (CreateObjectiveType(null, m_DescriptorEntries, i) == false)
							{
								if (log.IsErrorEnabled)
									log.Error("Error: Not possible to create objective at position " + i);
							}
						}
					} // for
				} // if (!m_Device.Simulated) 
			} // try
			catch (Exception ex)
			{
				// Any failed descriptor read aborts the whole scan and is raised as an
				// InitFromHardware MTBException.
				throw new MTBException(MTBResource.Instance.GetResString("errInitFromHW"), MTBExceptionCode.InitFromHardwareExcpt, ex);
			}

			return true;
		}


		public override void OnElementChanged(MTBCtrlChangerElement elem, bool enableEvents)
		{

			// Element positions start at 0 and the changer Position at 1, so only the element in
			// the selected slot changes magnification.
			if ((elem != null) && (elem.Position + 1 > 0) && (elem.Position + 1 == Position))
			{
				double objMag = 1.0;
				double currentObjMag = 1.0;
				double currentObjAper = -1.0;

				lock (MagnificationParametersSynchronizer)
				{
					objMag = m_MagnificationParameters.ObjectiveMagnification;
					if (elem is MTBCtrlObjective)
					{
						currentObjMag = ((MTBCtrlObjective)elem).Magnification;
						currentObjAper = ((MTBCtrlObjective)elem).Aperture;
					}

					// The old objective factor is divided out and the new one multiplied in. For
					// example, a total of 100 with a 10x objective that becomes 20x gives 100 / 10
					// * 20 = 200. A non-objective element counts as 1x with aperture -1.
					double totMag = (m_MagnificationParameters.TotalMagnification / objMag) * currentObjMag;
					//---


					m_MagnificationParameters.TotalMagnification = totMag;
					m_MagnificationParameters.ObjectiveNumericalAperture = currentObjAper;
					m_MagnificationParameters.ObjectiveMagnification = currentObjMag;
					m_MagnificationParameters.TotalAperture = currentObjAper;

					// The base version is called directly because this class's override would
					// multiply the objective factor in a second time.
					base.UpdateTotalMagnification(m_MagnificationParameters);
				}
			}

			// Base handling runs for every element, whether it is selected or not.
			base.OnElementChanged(elem, enableEvents);
		}


		public override void OnPositionChanged(int nPosition)
		{
			// A report of the current position is dropped before the base class sees it.
			if (nPosition == Position)
				return;

			base.OnPositionChanged(nPosition);
			if (nPosition >= 0)
			{
				double objMag = 1.0;
				double currentObjMag = 1.0;
				double currentObjAper = -1.0;

				lock (MagnificationParametersSynchronizer)
				{
					objMag = m_MagnificationParameters.ObjectiveMagnification;
					// m_Elements is indexed from 0 while positions start at 1. Position 0 has no
					// element and counts as 1x with aperture -1.
					if ((nPosition > 0) && (m_Elements[nPosition - 1] is MTBCtrlObjective))
					{
						currentObjMag = ((MTBCtrlObjective)(m_Elements[nPosition - 1])).Magnification;
						currentObjAper = ((MTBCtrlObjective)(m_Elements[nPosition - 1])).Aperture;
					}

					double totMag = (m_MagnificationParameters.TotalMagnification / objMag) * currentObjMag;
					//---

					m_MagnificationParameters.TotalMagnification = totMag;
					m_MagnificationParameters.ObjectiveNumericalAperture = currentObjAper;
					m_MagnificationParameters.ObjectiveMagnification = currentObjMag;
					m_MagnificationParameters.TotalAperture = currentObjAper;

					//---
					base.UpdateTotalMagnification(m_MagnificationParameters);
				}
			}
		}


		/// <summary>
		/// One link in the chain that builds the total: it multiplies the incoming total by the
		/// selected objective's magnification, records the objective values and passes the
		/// parameters on while still holding the lock.
		/// </summary>
		public override void UpdateTotalMagnification(MagnificationParameters magnParams)
		{
			double currentObjMag = 1.0;
			double currentObjAper = -1.0;
			lock (MagnificationParametersSynchronizer)
			{
				if ((m_Position > 0) && (m_Elements[m_Position - 1] is MTBCtrlObjective))
				{
					currentObjMag = ((MTBCtrlObjective)(m_Elements[m_Position - 1])).Magnification;
					currentObjAper = ((MTBCtrlObjective)(m_Elements[m_Position - 1])).Aperture;
				}

				//---
				magnParams.TotalMagnification *= currentObjMag;
				magnParams.ObjectiveNumericalAperture = currentObjAper;
				magnParams.ObjectiveMagnification = currentObjMag;
				magnParams.TotalAperture = currentObjAper;

				base.UpdateTotalMagnification(magnParams);
			}
		}

		#endregion

		public bool HasOilStop
		{
			get { return m_HasOilStop; }
		}

		/// <summary>
		/// If this is set to a value before OnOilStopChanged runs with that same value, the call
		/// returns without raising the event.
		/// </summary>
		public bool OilStopActive
		{
			get { return m_OilStopActive; }
			set { m_OilStopActive = value; }
		}

		#region Private members

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		#endregion
	}
}
