/*
 * Stage for CAN29 stands; it differs from its base only by setting m_IsCan29.
 */
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicGeneral;

namespace ZENLELIO.MTB.MicControl
{
	public class MTBCtrlStageCan29Stands : MTBCtrlStage
	{
		#region CTOR
		public MTBCtrlStageCan29Stands( MTBCtrlDevice device )
			: base( device )
		{
			m_IsCan29 = true;
		} 
		#endregion
	}
}
