namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Base of the lamps on a CAN29 bus.
	/// </summary>
	public class MTBCtrlCan29Lamp : MTBCtrlLamp
	{
		public MTBCtrlCan29Lamp(MTBCtrlDevice device)
			: base(device)
		{
		}
	}
}
