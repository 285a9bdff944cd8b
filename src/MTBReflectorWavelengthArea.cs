/*
 * Carries one reflector band's five wavelengths as plain values: the constructor stores them and
 * the properties return them unchanged, with no conversion.
 */
namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// One wavelength band of a reflector (nm): excitation range, beam splitter, emission range.
	/// </summary>
	public class MTBReflectorWavelengthArea
	{
		/// <summary>
		/// Arguments are stored as given; nothing checks that each low bound lies below its high
		/// bound.
		/// </summary>
		public MTBReflectorWavelengthArea(short excitationLow, short excitationHigh, short beamSplitter, short emissionLow, short emissionHigh)
		{
			m_ExcitationLow = excitationLow;
			m_ExcitationHigh = excitationHigh;
			m_BeamSplitter = beamSplitter;
			m_EmissionLow = emissionLow;
			m_EmissionHigh = emissionHigh;
		}

		public short ExcitationLow
		{
			get { return m_ExcitationLow; }
		}

		public short ExcitationHigh
		{
			get { return m_ExcitationHigh; }
		}

		public short BeamSplitter
		{
			get { return m_BeamSplitter; }
		}

		public short EmissionLow
		{
			get { return m_EmissionLow; }
		}

		public short EmissionHigh
		{
			get { return m_EmissionHigh; }
		}

		/// <summary>
		/// Set only in the constructor, so an instance never changes.
		/// </summary>
		private short m_ExcitationLow;
		private short m_ExcitationHigh;
		private short m_BeamSplitter;
		private short m_EmissionLow;
		private short m_EmissionHigh;
	}
}
