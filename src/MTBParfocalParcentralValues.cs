using System;
using System.Collections.Generic;

using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Parfocal (Z) and parcentral (X, Y) correction values per component position, owned by the
	/// microscope manager. The driver reads and writes them on the stand and reports the stand's
	/// value messages through the On...ValueChangedEvent methods.
	/// </summary>
	public class MTBParfocalParcentralValues
	{
		#region ValuesKey

		/// <summary>
		/// Key of one set of component positions; equal when the positions are equal.
		/// </summary>
		public class ValuesKey
		{
			private readonly int[] m_ComponentPositions;

			public ValuesKey(int[] componentPositions)
			{
				m_ComponentPositions = (int[])componentPositions.Clone();
			}

			public override bool Equals(object obj)
			{
				ValuesKey other = obj as ValuesKey;
				if (other == null || other.m_ComponentPositions.Length != m_ComponentPositions.Length)
					return false;
				for (int i = 0; i < m_ComponentPositions.Length; i++)
				{
					if (m_ComponentPositions[i] != other.m_ComponentPositions[i])
						return false;
				}
				return true;
			}

			public override int GetHashCode()
			{
				int hash = 17;
				foreach (int position in m_ComponentPositions)
					hash = hash * 31 + position;
				return hash;
			}
		}

		#endregion

		#region members

		// highest position a value message can address (X/Y entries cover positions 1 to 10)
		private const int MaxPosition = 10;

		protected MTBCtrlMicroscopeManager m_OwnerMicroscopeManager;
		/// <summary>
		/// Values per position, slots Z, X, Y. Every position 1..10 has its slots from the start,
		/// because value messages update them in place.
		/// </summary>
		protected Dictionary<ValuesKey, int[]> m_Values = new Dictionary<ValuesKey, int[]>();

		#endregion

		#region Constructors

		public MTBParfocalParcentralValues(MTBCtrlMicroscopeManager microscopeManager)
		{
			m_OwnerMicroscopeManager = microscopeManager;
			for (int position = 1; position <= MaxPosition; position++)
			{
				m_Values[new ValuesKey(new int[] { position })] = new int[3];
			}
		}

		#endregion

		#region Events

		public event MTBParfocalParcentralValueChangedHandler MTBParfocalValueChangedEvent;
		public event MTBParfocalParcentralValueChangedHandler MTBParcentralXValueChangedEvent;
		public event MTBParfocalParcentralValueChangedHandler MTBParcentralYValueChangedEvent;

		protected void OnParfocalValueChangedEvent(int[] componentPositions, int value)
		{
			AsyncHelper.FireEvent(m_OwnerMicroscopeManager.Name, MTBParfocalValueChangedEvent, componentPositions, value);
		}

		protected void OnParcentralXValueChangedEvent(int[] componentPositions, int value)
		{
			AsyncHelper.FireEvent(m_OwnerMicroscopeManager.Name, MTBParcentralXValueChangedEvent, componentPositions, value);
		}

		protected void OnParcentralYValueChangedEvent(int[] componentPositions, int value)
		{
			AsyncHelper.FireEvent(m_OwnerMicroscopeManager.Name, MTBParcentralYValueChangedEvent, componentPositions, value);
		}

		#endregion

		#region methods

		/// <summary>
		/// Reads the values (Z, X, Y) of the positions from the stand and keeps them.
		/// </summary>
		public bool GetValues(int[] componentPositions, out int[] values)
		{
			if (!ReadValues(componentPositions, out values))
				return false;
			m_Values[new ValuesKey(componentPositions)] = (int[])values.Clone();
			return true;
		}

		/// <summary>
		/// Writes the values (Z, X, Y) of the positions, with the owner's access and locking check.
		/// </summary>
		public bool SetValues(string clientID, int[] componentPositions, int[] values)
		{
			m_OwnerMicroscopeManager.CheckControlAccess(clientID);

			return SetValuesCmd(componentPositions, values);
		}

		protected virtual bool ReadValues(int[] componentPositions, out int[] values)
		{
			values = (int[])m_Values[new ValuesKey(componentPositions)].Clone();
			return true;
		}

		protected virtual bool SetValuesCmd(int[] componentPositions, int[] values)
		{
			return false;
		}

		#endregion
	}
}
