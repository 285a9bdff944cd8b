namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Running magnification product of the changers: each changer keeps its own factor here so
	/// that it can divide the old one out and multiply the new one in. A missing factor is 1, a
	/// missing aperture -1.
	/// </summary>
	public class MagnificationParameters
	{
		public double TotalMagnification = 1.0;
		public double TotalAperture = -1.0;
		public double ObjectiveMagnification = 1.0;
		public double ObjectiveNumericalAperture = -1.0;
		public double OptovarMagnification = 1.0;
		public double TubelensMagnification = 1.0;
	}
}
