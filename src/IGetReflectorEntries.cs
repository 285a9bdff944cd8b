/*
 * Exposes one reflector descriptor's entries, each property named after its entry number. Entries
 * 0x10 to 0x16 are common, 0x20 to 0x2B hold kind-specific values, and 0x30 to 0x64 hold four
 * bands of five. MTBCreateUserComponents.Reflector reads every property.
 */
namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Reflector-type descriptor entries (reflector, contrast, optovar, filter, beam splitter) as
	/// MTBCreateUserComponents.Reflector writes them.
	/// </summary>
	public interface IGetReflectorEntries
	{
		string x10_LongName { get; }
		string x11_ID { get; }
		string x12_Usage { get; }
		string x13_ModuleType { get; }
		string x14_Ordernumber { get; }
		string x15_ShortName1 { get; }
		string x16_ShortName2 { get; }
		float x20_Magnification { get; }
		string x21_Contrast { get; }
		short x22_LowerTransmission { get; }
		short x23_UpperTransmission { get; }
		/// <summary>
		/// Signed, so a stored 0xFF reads as -1.
		/// </summary>
		sbyte x24_PixelShiftX { get; }
		sbyte x25_PixelShiftY { get; }
		byte x26_Reflexion { get; }
		short x27_LowerReflexion { get; }
		short x28_UpperReflexion { get; }
		byte x29_Transmission { get; }
		/// <summary>
		/// A second transmission pair, separate from x22/x23; the XML writes it as
		/// LowerTransmission2 and UpperTransmission2.
		/// </summary>
		short x2A_LowerTransmission { get; }
		short x2B_UpperTransmission { get; }
		ushort x30_ExcLow1 { get; }
		ushort x31_ExcHigh1 { get; }
		ushort x32_Splitter1 { get; }
		ushort x33_EmisLow1 { get; }
		ushort x34_EmisHigh1 { get; }
		ushort x40_ExcLow2 { get; }
		ushort x41_ExcHigh2 { get; }
		ushort x42_Splitter2 { get; }
		ushort x43_EmisLow2 { get; }
		ushort x44_EmisHigh2 { get; }
		ushort x50_ExcLow3 { get; }
		ushort x51_ExcHigh3 { get; }
		ushort x52_Splitter3 { get; }
		ushort x53_EmisLow3 { get; }
		ushort x54_EmisHigh3 { get; }
		ushort x60_ExcLow4 { get; }
		ushort x61_ExcHigh4 { get; }
		ushort x62_Splitter4 { get; }
		ushort x63_EmisLow4 { get; }
		ushort x64_EmisHigh4 { get; }
		byte x65_Features { get; }
	}
}
