/*
 * Beam splitter element of a changer. Both constructors pass the changer, the position and,
 * internally, an XML node unchanged to the element base.
 */
using System.Xml;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Beam splitter element.
	/// </summary>
	public class MTBCtrlBeamSplitter : MTBCtrlChangerElement
	{
		public MTBCtrlBeamSplitter(MTBCtrlChanger changer, int position)
			: base(changer, position)
		{
		}

		internal MTBCtrlBeamSplitter(MTBCtrlChanger changer, int position, XmlNode node)
			: base(changer, position, node)
		{
		}
	}
}
