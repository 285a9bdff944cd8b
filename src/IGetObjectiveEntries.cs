/*
 * Exposes one objective position's entries. The hex digit after xn is the entry offset within the
 * position's 16-entry block, so StandSetup writes position 6's magnification (xn2) at 0x62.
 * MTBCreateUserComponents.Objective reads every property.
 */
namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Objective descriptor entries (n = position block) as MTBCreateUserComponents.Objective
	/// writes them.
	/// </summary>
	public interface IGetObjectiveEntries
	{
		string xn0_Name { get; }
		string xn1_OrderID { get; }
		float xn2_Magnification { get; }
		float xn3_Aperture { get; }
		string xn4_Immersion { get; }
		string xn5_Contrast { get; }
		ushort xn6_WorkingDistance { get; }
		string xn7_ID { get; }
		string xn8_Features { get; }
		string xn9_Category { get; }
		float xnA_CoverSlipThicknessMax { get; }
		float xnB_CoverSlipThicknessMin { get; }
		short xnC_UpperTransmission { get; }
		short xnD_LowerTransmission { get; }
		byte x8n_DICPrism { get; }
	}
}
