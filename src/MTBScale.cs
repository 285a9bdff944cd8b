using System;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Converts native (AD) positions of a continual part into one unit. The scale is a table of
	/// points, row 0 native and row 1 unit, sorted by native value; between two points and beyond
	/// the outer ones the value is interpolated linearly.
	/// </summary>
	public class MTBScale
	{
		#region members
		private string m_UnitKey;
		private double[,] m_Table = new double[2, 0];
		private bool m_LimitToRange;
		#endregion

		#region constructor
		public MTBScale(string unitKey)
		{
			m_UnitKey = unitKey;
		}
		#endregion

		public string UnitKey
		{
			get { return m_UnitKey; }
		}

		/// <summary>
		/// Linear scale through the two points (nativeLow, unitLow) and (nativeHigh, unitHigh).
		/// With limitToRange, values outside the native range are clamped to the unit range.
		/// </summary>
		public void SetScale(int nativeLow, int nativeHigh, double unitLow, double unitHigh, bool limitToRange)
		{
			SetScaleTable(new double[,] { { nativeLow, nativeHigh }, { unitLow, unitHigh } });
			m_LimitToRange = limitToRange;
		}

		/// <summary>
		/// Table scale: row 0 native values, row 1 unit values.
		/// </summary>
		public void SetScaleTable(double[,] table)
		{
			int count = table.GetLength(1);
			double[] natives = new double[count];
			double[] units = new double[count];
			for (int i = 0; i < count; i++)
			{
				natives[i] = table[0, i];
				units[i] = table[1, i];
			}
			Array.Sort(natives, units);

			m_Table = new double[2, count];
			for (int i = 0; i < count; i++)
			{
				m_Table[0, i] = natives[i];
				m_Table[1, i] = units[i];
			}
			m_LimitToRange = false;
		}

		/// <summary>
		/// Unit value of a native position, rounded to 6 decimals as the stand's samples are.
		/// </summary>
		public double GetScaledValue(int nativeValue)
		{
			int count = m_Table.GetLength(1);
			if (count == 0)
				return nativeValue;
			if (count == 1)
				return m_Table[1, 0];

			double native = nativeValue;
			if (m_LimitToRange)
				native = Math.Max(m_Table[0, 0], Math.Min(m_Table[0, count - 1], native));

			// segment i..i+1 that holds the value; the outer segments also extrapolate
			int i = 0;
			while (i < count - 2 && native > m_Table[0, i + 1])
				i++;

			// a table point gives its own unit value exactly
			if (native == m_Table[0, i])
				return m_Table[1, i];
			if (native == m_Table[0, i + 1])
				return m_Table[1, i + 1];

			double value = m_Table[1, i] + (native - m_Table[0, i]) * (m_Table[1, i + 1] - m_Table[1, i]) / (m_Table[0, i + 1] - m_Table[0, i]);
			return Math.Round(value, 6);
		}

		/// <summary>
		/// The part's maximum AD value changed: the native points are stretched so that the highest
		/// one becomes maxADValue, each unit value staying with its point.
		/// </summary>
		public void ChangeMaxADValue(int maxADValue)
		{
			int count = m_Table.GetLength(1);
			if (count == 0 || m_Table[0, count - 1] == 0)
				return;

			double factor = maxADValue / m_Table[0, count - 1];
			for (int i = 0; i < count; i++)
				m_Table[0, i] = Math.Round(m_Table[0, i] * factor);
		}
	}
}
