using System.Collections;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// The unit scales of a continual part by unit name; enumerates as DictionaryEntry with an
	/// MTBScale value.
	/// </summary>
	public class MTBScaleCollection : DictionaryBase
	{
		public MTBScale this[string unitKey]
		{
			get { return (MTBScale)Dictionary[unitKey]; }
		}

		public bool Contains(string unitKey)
		{
			return Dictionary.Contains(unitKey);
		}

		public void Add(string unitKey, MTBScale scale)
		{
			Dictionary.Add(unitKey, scale);
		}
	}
}
