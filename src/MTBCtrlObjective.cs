/*
 * Holds an objective's optical data for one changer position. The data is filled either by copying
 * another objective field by field or by parsing a configuration XML node, with 0.0, empty text or
 * the current enum values passed as fallbacks. Only magnification and aperture are exposed as
 * read-only properties here.
 */
using System;
using System.Xml;

using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Objective: magnification, numerical aperture, immersion, contrast, working distance and
	/// features.
	/// </summary>
	public class MTBCtrlObjective : MTBCtrlChangerElement
	{
		public MTBCtrlObjective(MTBCtrlChanger changer, int position)
			: base(changer, position)
		{
		}

		/// <summary>
		/// Copy of source at another changer/position.
		/// </summary>
		public MTBCtrlObjective(MTBCtrlChanger changer, int position, MTBCtrlObjective source)
			: base(changer, position)
		{
			// The name, unique name and configuration XML come from the base class and are copied
			// along with this class's own fields.
			m_sName = source.m_sName;
			m_UniqueName = source.m_UniqueName;
			m_sConfigurationXML = source.m_sConfigurationXML;
			m_OrderNumber = source.m_OrderNumber;
			m_Magnification = source.m_Magnification;
			m_Aperture = source.m_Aperture;
			m_ImmersionType = source.m_ImmersionType;
			m_ContrastMethod = source.m_ContrastMethod;
			m_WorkingDistance = source.m_WorkingDistance;
			m_Features = source.m_Features;
		}

		/// <summary>
		/// From an &lt;Objective&gt; node as MTBCreateUserComponents.Objective writes it.
		/// </summary>
		internal MTBCtrlObjective(MTBCtrlChanger changer, int position, XmlNode node)
			: base(changer, position, node)
		{
			// Keeps the node's full XML text, so the raw configuration stays with the objective
			// and passes on through the copy constructor.
			m_sConfigurationXML = node.OuterXml;
			// A null from ReadXmlString becomes an empty string, matching the field's initial
			// value.
			m_OrderNumber = ReadXmlString(node, "OrderID") ?? String.Empty;
			m_Magnification = ReadXmlDouble(node, "Magnification", 0.0);
			m_Aperture = ReadXmlDouble(node, "Aperture", 0.0);
			// The field's current value, still the enum default at this point, is passed as the
			// fallback; Contrast and Features follow the same pattern.
			m_ImmersionType = ReadXmlEnum(node, "Immersion", m_ImmersionType);
			m_ContrastMethod = ReadXmlEnum(node, "Contrast", m_ContrastMethod);
			// The value is read as a double and truncated toward zero by the cast, so 2.7 becomes
			// 2.
			m_WorkingDistance = (int)ReadXmlDouble(node, "WorkingDistance", 0.0);
			m_Features = ReadXmlEnum(node, "Features", m_Features);
		}

		public double Magnification
		{
			get { return m_Magnification; }
		}

		public double Aperture
		{
			get { return m_Aperture; }
		}

		protected string m_OrderNumber = String.Empty;
		protected double m_Magnification;
		protected double m_Aperture;
		protected MTBObjectiveImmersionTypes m_ImmersionType;
		protected MTBContrastTypes m_ContrastMethod;
		protected int m_WorkingDistance;
		protected MTBObjectiveFeatures m_Features;
	}
}
