using System;

using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Objective protection of the stand, owned by the microscope manager. The driver reads the
	/// state and reports the stand's messages through OnObjectiveProtectionChanged.
	/// </summary>
	public class MTBObjectiveProtection
	{
		#region members

		protected MTBCtrlMicroscopeManager m_OwnerMicroscopeManager;
		private bool m_IsActive;
		private bool m_IsMonitoring;

		#endregion

		#region Constructors

		public MTBObjectiveProtection(MTBCtrlMicroscopeManager microscopeManager)
		{
			m_OwnerMicroscopeManager = microscopeManager;
		}

		#endregion

		#region Events

		public event MTBObjectiveProtectionChangedHandler MTBObjectiveProtectionChangedEvent;

		/// <summary>
		/// Keeps the state, then raises the changed event.
		/// </summary>
		protected void OnObjectiveProtectionChanged(bool locked)
		{
			m_IsActive = locked;
			AsyncHelper.FireEvent(m_OwnerMicroscopeManager.Name, MTBObjectiveProtectionChangedEvent, locked);
		}

		#endregion

		#region methods

		/// <summary>
		/// Protection state: the cached one while monitoring, else read from the stand.
		/// </summary>
		public bool IsActive
		{
			get
			{
				if (!m_IsMonitoring)
				{
					m_IsActive = ReadProtectionIsActive();
				}
				return m_IsActive;
			}
		}

		/// <summary>
		/// Reads the state once and reports it; the stand's messages keep it up to date after.
		/// </summary>
		public void StartMonitoring()
		{
			m_IsMonitoring = true;
			OnObjectiveProtectionChanged(ReadProtectionIsActive());
		}

		protected virtual bool ReadProtectionIsActive()
		{
			return m_IsActive;
		}

		#endregion
	}
}
