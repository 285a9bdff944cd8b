using System;
using System.Globalization;
using System.Xml;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// What sits at one changer position. Element positions are 0-based (changer position - 1).
	/// </summary>
	public class MTBCtrlChangerElement
	{
		public MTBCtrlChangerElement(MTBCtrlChanger changer, int position)
		{
			m_Changer = changer;
			m_Position = position;
		}

		/// <summary>
		/// From a components file node: ID attribute, &lt;Name&gt; (or &lt;LongName&gt;).
		/// </summary>
		internal MTBCtrlChangerElement(MTBCtrlChanger changer, int position, XmlNode node)
			: this(changer, position)
		{
			m_UniqueName = ((XmlElement)node).GetAttribute("ID");
			m_sName = ReadXmlString(node, "Name") ?? ReadXmlString(node, "LongName");
		}

		public int Position
		{
			get { return m_Position; }
		}

		public string Name
		{
			get { return m_sName; }
		}

		public string ID
		{
			get { return m_UniqueName; }
		}

		#region XML helpers

		/// <summary>
		/// Text of the child element, null when absent.
		/// </summary>
		internal static string ReadXmlString(XmlNode node, string childName)
		{
			XmlNode child = node[childName];
			return (child != null) ? child.InnerText : null;
		}

		internal static double ReadXmlDouble(XmlNode node, string childName, double defaultValue)
		{
			string text = ReadXmlString(node, childName);
			return (text != null) ? Double.Parse(text, CultureInfo.InvariantCulture) : defaultValue;
		}

		/// <summary>
		/// Enum by name (flags as "A, B", any case); defaultValue when absent.
		/// </summary>
		internal static T ReadXmlEnum<T>(XmlNode node, string childName, T defaultValue) where T : struct
		{
			string text = ReadXmlString(node, childName);
			return (text != null) ? (T)Enum.Parse(typeof(T), text, true) : defaultValue;
		}

		#endregion

		protected MTBCtrlChanger m_Changer;
		protected int m_Position;
		protected string m_sName = String.Empty;
		protected string m_UniqueName = String.Empty;
		protected string m_sConfigurationXML = String.Empty;
	}
}
