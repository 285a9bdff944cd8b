using System.Collections;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Changer on a CAN29 stand: keeps the descriptor entries read from the stand.
	/// </summary>
	public class MTBCtrlCan29Changer : MTBCtrlChanger
	{
		public MTBCtrlCan29Changer(MTBCtrlDevice device)
			: base(device)
		{
		}

		/// <summary>
		/// Descriptor entries by entry number (MTBCan29Descriptor values).
		/// </summary>
		protected Hashtable m_DescriptorEntries = new Hashtable();
	}
}
