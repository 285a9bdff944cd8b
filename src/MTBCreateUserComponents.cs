/*
 * Turns component entries into XML and stores them in the user components file. Objective and
 * Reflector each build one detached element from an entries interface, add a child per non-empty,
 * non-zero value in a fixed order, and return its OuterXml. AddToUserComponentsFile parses such a
 * string and appends it unless an element of that name and ID is already there, doing all file
 * work under one static lock.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Writes components learned from the stand in the components file format that
	/// MTBCtrlChanger.CreateElementFromXML reads:
	/// &lt;Objective ID=".."&gt;&lt;Name&gt;..&lt;/Name&gt;&lt;Magnification&gt;..&lt;/Magnification&gt;..&lt;/Objective&gt; and
	/// &lt;Reflector ID=".."&gt;&lt;ModuleType&gt;Optovar&lt;/ModuleType&gt;&lt;LongName&gt;..&lt;/LongName&gt;..&lt;/Reflector&gt;.
	/// Empty and zero values are left out.
	/// </summary>
	public static class MTBCreateUserComponents
	{
		public static string Objective(IGetObjectiveEntries entries)
		{
			// A fresh XmlDocument per call owns the element, and AddValue creates children through
			// that owner document. The ID comes from xn7_ID, offset 7 of the block.
			XmlElement elem = CreateComponent("Objective", entries.xn7_ID);
			AddValue(elem, "Name", entries.xn0_Name);
			AddValue(elem, "OrderID", entries.xn1_OrderID);
			AddValue(elem, "Magnification", entries.xn2_Magnification);
			AddValue(elem, "Aperture", entries.xn3_Aperture);
			AddValue(elem, "Immersion", entries.xn4_Immersion);
			AddValue(elem, "Contrast", entries.xn5_Contrast);
			AddValue(elem, "WorkingDistance", entries.xn6_WorkingDistance);
			AddValue(elem, "Features", entries.xn8_Features);
			AddValue(elem, "Category", entries.xn9_Category);
			AddValue(elem, "CoverSlipThicknessMax", entries.xnA_CoverSlipThicknessMax);
			AddValue(elem, "CoverSlipThicknessMin", entries.xnB_CoverSlipThicknessMin);
			AddValue(elem, "UpperTransmission", entries.xnC_UpperTransmission);
			AddValue(elem, "LowerTransmission", entries.xnD_LowerTransmission);
			AddValue(elem, "DICPrism", entries.x8n_DICPrism);
			return elem.OuterXml;
		}

		public static string Reflector(IGetReflectorEntries entries)
		{
			XmlElement elem = CreateComponent("Reflector", entries.x11_ID);
			AddValue(elem, "ModuleType", entries.x13_ModuleType);
			AddValue(elem, "LongName", entries.x10_LongName);
			AddValue(elem, "Usage", entries.x12_Usage);
			AddValue(elem, "OrderNumber", entries.x14_Ordernumber);
			AddValue(elem, "ShortName1", entries.x15_ShortName1);
			AddValue(elem, "ShortName2", entries.x16_ShortName2);
			AddValue(elem, "Magnification", entries.x20_Magnification);
			AddValue(elem, "Contrast", entries.x21_Contrast);
			AddValue(elem, "LowerTransmission", entries.x22_LowerTransmission);
			AddValue(elem, "UpperTransmission", entries.x23_UpperTransmission);
			// Pixel shifts are signed, so -1 is written as "-1"; only 0 is dropped.
			AddValue(elem, "PixelShiftX", entries.x24_PixelShiftX);
			AddValue(elem, "PixelShiftY", entries.x25_PixelShiftY);
			AddValue(elem, "Reflexion", entries.x26_Reflexion);
			AddValue(elem, "LowerReflexion", entries.x27_LowerReflexion);
			AddValue(elem, "UpperReflexion", entries.x28_UpperReflexion);
			AddValue(elem, "Transmission", entries.x29_Transmission);
			AddValue(elem, "LowerTransmission2", entries.x2A_LowerTransmission);
			AddValue(elem, "UpperTransmission2", entries.x2B_UpperTransmission);
			// Band values 620, 640, 660, 680, 700 give ExcLow1 to EmisHigh1; a band of zeros
			// writes nothing.
			AddBand(elem, 1, entries.x30_ExcLow1, entries.x31_ExcHigh1, entries.x32_Splitter1, entries.x33_EmisLow1, entries.x34_EmisHigh1);
			AddBand(elem, 2, entries.x40_ExcLow2, entries.x41_ExcHigh2, entries.x42_Splitter2, entries.x43_EmisLow2, entries.x44_EmisHigh2);
			AddBand(elem, 3, entries.x50_ExcLow3, entries.x51_ExcHigh3, entries.x52_Splitter3, entries.x53_EmisLow3, entries.x54_EmisHigh3);
			AddBand(elem, 4, entries.x60_ExcLow4, entries.x61_ExcHigh4, entries.x62_Splitter4, entries.x63_EmisLow4, entries.x64_EmisHigh4);
			AddValue(elem, "Features", entries.x65_Features);
			return elem.OuterXml;
		}

		/// <summary>
		/// Appends the component to the user components file of the configuration folder (created
		/// when missing), unless a component of that element name and ID is there already.
		/// </summary>
		public static void AddToUserComponentsFile(MTBCtrlConfiguration configuration, string xmlData)
		{
			lock (s_FileLock)
			{
				XmlDocument newDoc = new XmlDocument();
				// Malformed xmlData throws here, before the file is read or written.
				newDoc.LoadXml(xmlData);
				XmlElement newElem = newDoc.DocumentElement;

				string path = Path.Combine(configuration.ConfigFolder, MTBCtrlConfiguration.UserComponentsFile);
				XmlDocument doc = new XmlDocument();
				// Without a file, a new document with root Components is built; it is saved only
				// if the component gets appended.
				if (File.Exists(path))
					doc.Load(path);
				else
					doc.AppendChild(doc.CreateElement("Components"));

				// Only direct children of the root are compared, by element name and ID, so an
				// Objective and a Reflector sharing an ID are both kept; a match returns without
				// saving.
				foreach (XmlNode node in doc.DocumentElement.ChildNodes)
				{
					if (node is XmlElement && node.Name == newElem.Name && ((XmlElement)node).GetAttribute("ID") == newElem.GetAttribute("ID"))
						return;
				}

				// ImportNode copies the element into doc, because a node owned by newDoc cannot be
				// appended to another document.
				doc.DocumentElement.AppendChild(doc.ImportNode(newElem, true));
				doc.Save(path);
			}
		}

		private static XmlElement CreateComponent(string elementName, string id)
		{
			XmlElement elem = new XmlDocument().CreateElement(elementName);
			// A null ID becomes an empty attribute, so a second ID-less component of the same kind
			// counts as a duplicate.
			elem.SetAttribute("ID", id ?? String.Empty);
			return elem;
		}

		private static void AddBand(XmlElement parent, int band, ushort excLow, ushort excHigh, ushort splitter, ushort emisLow, ushort emisHigh)
		{
			AddValue(parent, "ExcLow" + band, excLow);
			AddValue(parent, "ExcHigh" + band, excHigh);
			AddValue(parent, "Splitter" + band, splitter);
			AddValue(parent, "EmisLow" + band, emisLow);
			AddValue(parent, "EmisHigh" + band, emisHigh);
		}

		private static void AddValue(XmlElement parent, string name, object value)
		{
			// Invariant culture writes 1.25 as "1.25" whatever the current culture.
			string text = Convert.ToString(value, CultureInfo.InvariantCulture);
			// Null gives empty text and is skipped. Strings are skipped only when empty and
			// numbers when equal to 0, so ushort 0 is dropped and float 0.19 kept.
			if (String.IsNullOrEmpty(text) || (!(value is string) && Convert.ToDouble(value, CultureInfo.InvariantCulture) == 0))
				return;

			XmlElement child = parent.OwnerDocument.CreateElement(name);
			child.InnerText = text;
			parent.AppendChild(child);
		}

		/// <summary>
		/// Guards the load, compare and save of AddToUserComponentsFile within this process.
		/// </summary>
		private static readonly object s_FileLock = new object();
	}
}
