/*
 * Handles device-level tasks for a CAN29 stand. XML setup adds a statistics flag and sets the BIOS
 * node address, and the stage serial number is read from the BIOS. GetComponentInfoXML gets
 * statistics records from ReadStatisticsParameters and groups them into one Component element per
 * device name and device ID. It reads the firmware version of each CAN address once and adds a
 * current or exchanged entry for every record.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZENLELIO.MTB.Api;
using log4net;
using System.Reflection;
using System.Xml;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBCtrlDeviceCan29Stands : MTBCtrlCan29Device
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private const short CONTROLLER_NODE_ADR = 16;
        private const short MSG_READ = 24;
        private const short BIOS_CMD = 160;
        private const short DEVICE_CMD_SERIAL = 252;
        private const short APPINFO_BIOS_VERSION = 7;

        /// <summary>
        /// Set from the HasStatistics XML value. When it is false, no statistics message is sent
        /// and GetComponentInfoXML returns an empty string.
        /// </summary>
        protected bool m_HasStatistics;
        /// <summary>
        /// The key is CanAddress*256 + DeviceID; for example, address 0x12 and ID 0x03 give 0x1203.
        /// A matching entry supplies the component's display name.
        /// </summary>
        protected Dictionary<UInt16, string> m_StatisticsDeviceNames = new Dictionary<UInt16, string>();

        public MTBCtrlDeviceCan29Stands(MTBCtrlRoot root)
            : base(root)
        {
        }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            if (log.IsDebugEnabled)
                log.Debug("InitFromXML");

            base.InitFromXML(node, toCompare);
            m_HasStatistics = ReadXmlBool(node, "HasStatistics");
            // Assigned after base.InitFromXML, so this value is the one that stays in effect.
            m_CanBIOSNodeAddress = (int)MTBServices.CanNode.BIOS;
        }

        public override string GetSerialNumber()
        {
            // Only stage devices report a serial number; other devices, or a failed read, give an
            // empty string.
            if ((m_Accessibility & (MTBAccessibility.SrcStage)) == 0)
                return string.Empty;

            object oReturn;
            //Data - Read serial number
            byte[] data = new byte[1];

            //Send message to BIOS
            if (!this.m_CanPort.SendReadCan29Msg((short)this.m_CanNodeAddress, CONTROLLER_NODE_ADR, MSG_READ, BIOS_CMD, DEVICE_CMD_SERIAL, data, out oReturn, this.m_CanProcID, 0))
                return string.Empty;

            // The serial string starts at reply offset 1.
            return MTBTool.ConvertCan29String((Byte[])oReturn, 1);
        }

        #region Statistics
        /// <summary>
        /// One decoded statistics record. IsCurrentParameter decides whether GetComponentInfoXML
        /// writes it as a current entry or an exchanged entry.
        /// </summary>
        protected struct StatisticsParameter
        {
            public byte DeviceCanAddress;
            public byte DeviceID;
            public UInt64 DeviceSerial;
            public bool IsCurrentParameter;
            public byte ParameterID;
            public UInt32 ParameterValue;
            public UInt32 ParameterLimit;
            public string ParameterDescription;
        }

        protected List<StatisticsParameter> ReadStatisticsParameters()
        {
            List<StatisticsParameter> retVal = new List<StatisticsParameter>();
            if (!m_HasStatistics)
                return retVal;

            Object oReturn;
            // On failure the empty list is returned, which GetComponentInfoXML turns into an empty
            // string.
            if (!this.SendReadMultipleCan29Msg((short)MTBServices.CanNode.BIOS, MTBApi.MTBCanPortDevice.CONTROLLER_NODE_ADR, MTBApi.MTBDeviceBase.DEVICE_MT_ID, MTBCanPortDevice.DEVICE_GET_STATISTICS, 0x70, null, out oReturn, this.m_CanProcID, 0))
                return retVal;

            Object[] oReturnArray = (Object[])oReturn;
            // Entries are parsed up to, but not including, the last element of the reply.
            for (Int32 n = 0; n < oReturnArray.Length - 1; n++)
            {
                StatisticsParameter param = new StatisticsParameter();
                // Entry layout: byte 0 is the CAN address, byte 1 the device ID, bytes 2 to 9 a
                // 64-bit serial, and byte 10 the current flag, where 1 means current. Byte 11 is
                // the parameter ID, offsets 12 and 16 hold the 32-bit value and limit, and the
                // description string starts at 20.
                param.DeviceCanAddress = ((Byte[])oReturnArray[n])[0];
                param.DeviceID = ((Byte[])oReturnArray[n])[1];
                param.DeviceSerial = (UInt64)MTBTool.ConvertCan29Data((Byte[])oReturnArray[n], 2, typeof(UInt64));
                param.IsCurrentParameter = ((Byte[])oReturnArray[n])[10] == 1;
                param.ParameterID = ((Byte[])oReturnArray[n])[11];
                param.ParameterValue = MTBTool.ConvertCan29ULong((Byte[])oReturnArray[n], 12);
                param.ParameterLimit = MTBTool.ConvertCan29ULong((Byte[])oReturnArray[n], 16);
                param.ParameterDescription = MTBTool.ConvertCan29String((Byte[])oReturnArray[n], 20);
                retVal.Add(param);
            }
            return retVal;
        }
        #endregion Statistics

        public override string GetGeneralInfoXML()
        {
            StringBuilder strBuild = new StringBuilder();
            // The first element carries the serial number (empty for non-stage devices) and Name,
            // followed by a second element with empty attributes. The result therefore has two
            // root elements.
            strBuild.AppendFormat("<GeneralInfo InstrumentSerialNumber='{0}' InstrumentName='{1}'>", GetSerialNumber(), Name);
            strBuild.Append("</GeneralInfo>");
            strBuild.Append("<GeneralInfo InstrumentSerialNumber='' InstrumentName=''>");
            strBuild.Append("</GeneralInfo>");
            return strBuild.ToString();
        }

        public override string GetComponentInfoXML()
        {
            List<StatisticsParameter> parameters = ReadStatisticsParameters();
            if (parameters == null || parameters.Count == 0)
                return string.Empty;

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml("<Components></Components>");
            Dictionary<Byte, string> fwVersions = new Dictionary<byte, string>();
            XmlNode compNode = null;
            XmlElement element = null;
            foreach (StatisticsParameter param in parameters)
            {
                string devName = string.Empty;
                // Unknown address and ID pairs get a fallback name built from both values in hex.
                if (m_StatisticsDeviceNames.ContainsKey((ushort)(param.DeviceCanAddress * 256 + param.DeviceID)))
                    devName = m_StatisticsDeviceNames[(ushort)(param.DeviceCanAddress * 256 + param.DeviceID)];
                else
                    devName = "(CAN addr.: 0x" + param.DeviceCanAddress.ToString("X2") + "/DevId: 0x" + param.DeviceID.ToString("X2") + ")";

                // Looks up an existing Component by name and by its DeviceID child text, so all
                // records for the same device go into one element.
                if ((compNode = xmlDoc.SelectSingleNode("/Components/Component[@ComponentName='" + devName + "' and DeviceID='0x" + param.DeviceID.ToString("X2") + "']")) == null)
                {   //new Component
                    element = xmlDoc.CreateElement("Component");
                    element.SetAttribute("ComponentName", devName);
                    xmlDoc["Components"].AppendChild(element);
                    compNode = element;

                    element = xmlDoc.CreateElement("CANAddress");
                    element.InnerXml = string.Format("0x{0:X2}", param.DeviceCanAddress);
                    compNode.AppendChild(element);

                    element = xmlDoc.CreateElement("DeviceID");
                    element.InnerXml = string.Format("0x{0:X2}", param.DeviceID);
                    compNode.AppendChild(element);

                    string fw;
                    // The firmware version is read once per CAN address within this call, and
                    // devices sharing an address reuse it.
                    if (fwVersions.ContainsKey(param.DeviceCanAddress))
                        fw = fwVersions[param.DeviceCanAddress];
                    else
                    {
                        fw = ReadApplicationInfoString((short)param.DeviceCanAddress, APPINFO_BIOS_VERSION);
                        fwVersions.Add(param.DeviceCanAddress, fw);
                    }
                    element = xmlDoc.CreateElement("FirmwareVersion");
                    element.InnerXml = fw;
                    compNode.AppendChild(element);
                }

                //new Parameter
                if (param.IsCurrentParameter)
                {
                    // Current and exchanged records use the same layout under different element
                    // names.
                    XmlElement paramElement = xmlDoc.CreateElement("StatisticsInfoCurrent");
                    paramElement.SetAttribute("Description", param.ParameterDescription);
                    compNode.AppendChild(paramElement);

                    element = xmlDoc.CreateElement("StatisticsInfoCurrentSerial");
                    element.InnerXml = param.DeviceSerial.ToString();
                    paramElement.AppendChild(element);

                    element = xmlDoc.CreateElement("StatisticsInfoCurrentValue");
                    element.InnerXml = param.ParameterValue.ToString();
                    paramElement.AppendChild(element);

                    element = xmlDoc.CreateElement("StatisticsInfoCurrentMaxValue");
                    // A limit of UInt32.MaxValue leaves the max-value element empty.
                    if (param.ParameterLimit != UInt32.MaxValue)
                        element.InnerXml = param.ParameterLimit.ToString();
                    paramElement.AppendChild(element);
                }
                else
                {
                    XmlElement paramElement = xmlDoc.CreateElement("StatisticsInfoExchanged");
                    paramElement.SetAttribute("Description", param.ParameterDescription);
                    compNode.AppendChild(paramElement);

                    element = xmlDoc.CreateElement("StatisticsInfoExchangedSerial");
                    element.InnerXml = param.DeviceSerial.ToString();
                    paramElement.AppendChild(element);

                    element = xmlDoc.CreateElement("StatisticsInfoExchangedValue");
                    element.InnerXml = param.ParameterValue.ToString();
                    paramElement.AppendChild(element);

                    element = xmlDoc.CreateElement("StatisticsInfoExchangedMaxValue");
                    if (param.ParameterLimit != UInt32.MaxValue)
                        element.InnerXml = param.ParameterLimit.ToString();
                    paramElement.AppendChild(element);
                }
            }

            // Returns the inner XML of the root, which is the Component elements without the
            // Components wrapper.
            return xmlDoc["Components"].InnerXml;
        }
    }
}
