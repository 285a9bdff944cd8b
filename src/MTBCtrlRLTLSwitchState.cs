using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Light path (reflected or transmitted) of one RL/TL switch position.
	/// </summary>
	public class MTBCtrlRLTLSwitchState : MTBCtrlChangerElement
	{
		public MTBCtrlRLTLSwitchState(MTBCtrlChanger changer, int position)
			: base(changer, position)
		{
		}

		internal MTBCtrlRLTLSwitchState(MTBCtrlChanger changer, int position, MTBLightPathLocations state)
			: base(changer, position)
		{
			m_State = state;
			m_sName = state.ToString();
		}

		public MTBLightPathLocations State
		{
			get { return m_State; }
		}

		private MTBLightPathLocations m_State;
	}
}
