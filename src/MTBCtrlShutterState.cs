namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Open or closed state of one shutter position.
	/// </summary>
	public class MTBCtrlShutterState : MTBCtrlChangerElement
	{
		public MTBCtrlShutterState(MTBCtrlChanger changer, int position)
			: base(changer, position)
		{
		}

		internal MTBCtrlShutterState(MTBCtrlChanger changer, int position, bool open)
			: base(changer, position)
		{
			m_Open = open;
			m_sName = open ? "Open" : "Closed";
		}

		public bool Open
		{
			get { return m_Open; }
		}

		private bool m_Open;
	}
}
