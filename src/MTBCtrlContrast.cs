using System.Xml;

using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Contrast element (e.g. a DIC or polarization module) with its contrast method.
	/// </summary>
	public class MTBCtrlContrast : MTBCtrlChangerElement
	{
		public MTBCtrlContrast(MTBCtrlChanger changer, int position)
			: base(changer, position)
		{
		}

		internal MTBCtrlContrast(MTBCtrlChanger changer, int position, XmlNode node)
			: base(changer, position, node)
		{
			m_ContrastMethod = ReadXmlEnum(node, "Contrast", m_ContrastMethod);
		}

		protected MTBContrastTypes m_ContrastMethod;
	}
}
