/*
 * Holds an optovar's magnification factor for one changer position: 1.0 by default, or the node's
 * Magnification value with 1.0 passed as the fallback.
 */
using System.Xml;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Optovar: an intermediate magnification factor (1 when not given).
	/// </summary>
	public class MTBCtrlOptovar : MTBCtrlChangerElement
	{
		public MTBCtrlOptovar(MTBCtrlChanger changer, int position)
			: base(changer, position)
		{
		}

		internal MTBCtrlOptovar(MTBCtrlChanger changer, int position, XmlNode node)
			: base(changer, position, node)
		{
			m_Magnification = ReadXmlDouble(node, "Magnification", 1.0);
		}

		public double Magnification
		{
			get { return m_Magnification; }
		}

		protected double m_Magnification = 1.0;
	}
}
