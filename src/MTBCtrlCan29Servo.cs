using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Base of the servos on a CAN29 bus (zoom): a continual part moved by position or speed.
	/// </summary>
	public class MTBCtrlCan29Servo : MTBCtrlContinual
	{
		/// <summary>
		/// Speed of the last move command, 0 after a stop.
		/// </summary>
		protected int m_Speed = 0;

		public MTBCtrlCan29Servo(MTBCtrlDevice device)
			: base(device)
		{
		}

		/// <summary>
		/// Reply to a move or speed command that does not report the end of the move: after a stop
		/// (speed 0) the servo has settled, otherwise it keeps moving.
		/// </summary>
		protected void OnMoveSpeedSettled()
		{
			if (m_Speed != 0)
				return;

			m_Device.UpdateComponentIsBusy(m_ID, BusyState.Idle);
			m_SettledEvent.Set();
		}
	}
}
