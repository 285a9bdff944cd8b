using System;
using System.Collections.Generic;
using System.Xml;

using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Reflector (filter cube): short and long name, up to four wavelength bands and features.
	/// </summary>
	public class MTBCtrlReflector : MTBCtrlChangerElement
	{
		public MTBCtrlReflector(MTBCtrlChanger changer, int position)
			: base(changer, position)
		{
		}

		/// <summary>
		/// From a &lt;Reflector&gt; node as MTBCreateUserComponents.Reflector writes it: ShortName1,
		/// LongName, bands ExcLow1..EmisHigh4 (a band ends the list when all five are missing or 0),
		/// Features.
		/// </summary>
		internal MTBCtrlReflector(MTBCtrlChanger changer, int position, XmlNode node)
			: base(changer, position, node)
		{
			m_ShortName1 = ReadXmlString(node, "ShortName1") ?? String.Empty;
			m_LongName = ReadXmlString(node, "LongName") ?? String.Empty;

			string[] names = { "ExcLow", "ExcHigh", "Splitter", "EmisLow", "EmisHigh" };
			List<MTBReflectorWavelengthArea> areas = new List<MTBReflectorWavelengthArea>();
			for (int i = 1; i <= 4; i++)
			{
				short[] values = new short[5];
				bool any = false;
				for (int j = 0; j < 5; j++)
				{
					values[j] = (short)(ushort)ReadXmlDouble(node, names[j] + i, 0.0);
					any |= values[j] != 0;
				}
				if (!any)
					break;
				areas.Add(new MTBReflectorWavelengthArea(values[0], values[1], values[2], values[3], values[4]));
			}
			m_WavelengthAreas = (areas.Count > 0) ? areas.ToArray() : null;

			m_Features = (MTBReflectorFeatures)(byte)ReadXmlDouble(node, "Features", 0.0);
			BuildName();
		}

		/// <summary>
		/// Stored only; BuildName composes the display name from it.
		/// </summary>
		public string LongName
		{
			get { return m_LongName; }
			set { m_LongName = value; }
		}

		/// <summary>
		/// Display name "ShortName1 (LongName)", or the one of both that is given.
		/// </summary>
		public void BuildName()
		{
			if (String.IsNullOrEmpty(m_LongName))
				m_sName = m_ShortName1;
			else if (String.IsNullOrEmpty(m_ShortName1))
				m_sName = m_LongName;
			else
				m_sName = m_ShortName1 + " (" + m_LongName + ")";
		}

		protected string m_ShortName1 = String.Empty;
		protected string m_LongName = String.Empty;
		protected MTBReflectorWavelengthArea[] m_WavelengthAreas;
		protected MTBReflectorFeatures m_Features;
	}
}
