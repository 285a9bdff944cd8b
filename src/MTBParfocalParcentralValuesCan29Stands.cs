/*
 * Keeps per-position parfocal (Z) and parcentral (X, Y) correction values in step with a CAN29
 * stand. Each value lives at descriptor address 4352, under a sub-index formed from a base (65 for
 * Z, 145 for X, 161 for Y) plus the 1-based position minus one. ReadValues and SetValuesCmd read
 * and write these sub-indices, and they touch X and Y only when the manager reports parcentral
 * correction. AnalyseMessage decodes change events from the stand back into a position and value,
 * raises the matching event and updates the stored triple, whose slots 0, 1 and 2 hold Z, X and Y.
 */
using System;
using MTBKernel;
using CZCANSRVLib;
using MTBTool;
using MTBKernelCan29;
using log4net;
using MTBApi;

namespace ZENLELIO.MTB.MicControl
{
	public class MTBParfocalParcentralValuesCan29Stands : MTBParfocalParcentralValues
	{
		#region Constructors

		public MTBParfocalParcentralValuesCan29Stands(MTBCtrlMicroscopeManager microscopeManager)
			: base(microscopeManager)
		{
		}

		#endregion

		#region Events

		public void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
		{
			byte[] data = null;
			if (message != System.DBNull.Value)
				data = (byte[])message;

			if (data == null || data.Length == 0)
				return;

			if (msgType == CZCom_MessageType.CZCom_MsgType_Event
			 && sourceAddr == ((MTBCtrlCanPortDevice)m_OwnerMicroscopeManager.Device).CanNodeAddress
			 && (cmdNr == 21 || cmdNr == (short)MTBMessageCanCommands.ControlDescriptor)
			 )
			{
				// The outer test also lets command number 21 through, but only ControlDescriptor
				// messages of class 7, sub-number 5 are decoded here.
				if (cmdClass == 7 && cmdSubNr == 5
					 && cmdNr == (short)MTBMessageCanCommands.ControlDescriptor)
				{
					// The payload starts with a 16-bit descriptor address followed by a one-byte
					// sub-index, and the value itself is read from offset 4.
					object[] recvData = MTBTool.ConvertCan29Data(data,
						new Type[] {
						typeof(Int16), // 0 data addr
						typeof(byte),  // 1 objSlider
						});

					Int16 addr = (Int16)recvData[0];
					if (addr == 4352)
					{
						// The sub-index range picks the axis and the offset from its base gives
						// the position, so sub-index 67 gives Z for position 3, matching the 65 +
						// 3 - 1 used by ReadValues.
						if ((byte)recvData[1] >= 65 && (byte)recvData[1] <= 71) // 1 - 7
						{
							int[] componentPositions = { (byte)recvData[1] - 65 + 1 }; //MTBMsComponentPositions.HOM_HAL (65) = 1 <=> 71 = HOM_HAL_7 = 7
							int newValue = MTBTool.ConvertCan29Long(data, 4);
							// The event is raised before the stored value is updated, so handlers
							// that read the stored triple still see the old entry.
							this.OnParfocalValueChangedEvent(componentPositions, newValue);
							m_Values[new ValuesKey(componentPositions)][0] = newValue;
						}
						else if ((byte)recvData[1] >= 145 && (byte)recvData[1] <= 154) // 1 - 10
						{
							int[] componentPositions = { (byte)recvData[1] - 145 + 1 }; //MTBMsComponentPositions.HOM_HAL_X(145) = 1 <=> 154 = HOM_HAL_X_10 = 10
							int newValue = MTBTool.ConvertCan29Long(data, 4);
							this.OnParcentralXValueChangedEvent(componentPositions, newValue);
							m_Values[new ValuesKey(componentPositions)][1] = newValue;
						}
						else if ((byte)recvData[1] >= 161 && (byte)recvData[1] <= 170) // 1 - 10
						{
							int[] componentPositions = { (byte)recvData[1] - 161 + 1 }; //MTBMsComponentPositions.HOM_HAL_Y(161) = 1 <=> 170 = HOM_HAL_Y_10 = 10
							int newValue = MTBTool.ConvertCan29Long(data, 4);
							this.OnParcentralYValueChangedEvent(componentPositions, newValue);
							m_Values[new ValuesKey(componentPositions)][2] = newValue;
						}

					}
				}
			}
		}

		#endregion

		#region overrides

		protected override bool ReadValues(int[] componentPositions, out int[] values)
		{
			// Only the first entry of componentPositions is used, so position 2 reads sub-index
			// 66.
			int zValue = (int)((MTBCtrlCan29Device)m_OwnerMicroscopeManager.Device).ReadDescriptorCmd(true, 4352, (byte)(65 + componentPositions[0] - 1), typeof(int)); // -1 = offset because of dummy entry on "hardware" side (first index = 1 )
			int xValue = 0;
			int yValue = 0;
			// Without parcentral correction, X and Y are returned as 0 and only Z comes from the
			// stand.
			if (m_OwnerMicroscopeManager.HasParcentralCorrection)
			{
				xValue = (int)((MTBCtrlCan29Device)m_OwnerMicroscopeManager.Device).ReadDescriptorCmd(true, 4352, (byte)(145 + componentPositions[0] - 1), typeof(int)); // -1 = offset because of dummy entry on "hardware" side (first index = 1 )
				yValue = (int)((MTBCtrlCan29Device)m_OwnerMicroscopeManager.Device).ReadDescriptorCmd(true, 4352, (byte)(161 + componentPositions[0] - 1), typeof(int)); // -1 = offset because of dummy entry on "hardware" side (first index = 1 )
			}
			values = new int[] { zValue, xValue, yValue };
			return true;
		}

		protected override bool SetValuesCmd(int[] componentPositions, int[] values)
		{
			// The writes sit between a session opened and closed under the same name. values needs
			// three entries when parcentral correction is present, otherwise only values[0] is
			// written.
			m_OwnerMicroscopeManager.Device.BeginWriteSession("MTBServer");
			m_OwnerMicroscopeManager.Device.WriteDescriptor("MTBServer", true, 4352, (byte)(65 + componentPositions[0] - 1), values[0]); // -1 = offset because of dummy entry on "hardware" side (first index = 1 )
			if (m_OwnerMicroscopeManager.HasParcentralCorrection)
			{
				m_OwnerMicroscopeManager.Device.WriteDescriptor("MTBServer", true, 4352, (byte)(145 + componentPositions[0] - 1), values[1]); // -1 = offset because of dummy entry on "hardware" side (first index = 1 )
				m_OwnerMicroscopeManager.Device.WriteDescriptor("MTBServer", true, 4352, (byte)(161 + componentPositions[0] - 1), values[2]); // -1 = offset because of dummy entry on "hardware" side (first index = 1 )
			}
			m_OwnerMicroscopeManager.Device.EndWriteSession("MTBServer");
			return true;
		}

		#endregion
	}
}
