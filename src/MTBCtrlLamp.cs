using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Base of the lamps: intensity as the continual position, on/off and 3200K, and which of the
	/// halogen lamps follows the light path (IsActive).
	/// </summary>
	public class MTBCtrlLamp : MTBCtrlContinual
	{
		#region members
		protected bool m_HasRemote = false;
		protected bool m_Has3200K = false;
		protected MTBOnOff m_3200K = MTBOnOff.Off;
		private bool m_IsActive = false;
		#endregion

		#region constructor
		public MTBCtrlLamp(MTBCtrlDevice device)
			: base(device)
		{
		}
		#endregion

		#region events
		public event MTBOnOffChangedHandler MTBOnOffChangedEvent = null;
		public event MTBOnOffChangedHandler MTB3200KChangedEvent = null;

		/// <summary>
		/// Raises the on/off event only; callers update the cached state afterwards.
		/// </summary>
		public void OnOnOffChanged(MTBOnOff onOff)
		{
			RaiseEvent(MTBOnOffChangedEvent, onOff);
		}

		public void On3200KChanged(MTBOnOff onOff)
		{
			RaiseEvent(MTB3200KChangedEvent, onOff);
		}
		#endregion

		#region properties
		/// <summary>
		/// Cached on/off state; setting it sends nothing.
		/// </summary>
		public MTBOnOff OnOff
		{
			get { return m_OnOff; }
			set { m_OnOff = value; }
		}

		/// <summary>
		/// Cached 3200K state; setting it sends nothing.
		/// </summary>
		public MTBOnOff _3200K
		{
			get { return m_3200K; }
			set { m_3200K = value; }
		}

		/// <summary>
		/// True for the halogen lamp of the active light path.
		/// </summary>
		public bool IsActive
		{
			get { return m_IsActive; }
			set { m_IsActive = value; }
		}
		#endregion

		#region public entries
		public bool SetOnOff(string clientID, MTBOnOff onOff, MTBCmdSetModes mode, int timeout)
		{
			CheckControlAccess(clientID);
			return SetOnOffCmd(onOff, mode, timeout);
		}

		public bool Set3200K(string clientID, MTBOnOff onOff, MTBCmdSetModes mode, int timeout)
		{
			CheckControlAccess(clientID);
			return Set3200KCmd(onOff, mode, timeout);
		}

		/// <summary>
		/// The cached state while monitoring, else read from the hardware.
		/// </summary>
		public MTBOnOff GetOnOff()
		{
			if (!IsMonitoring)
				m_OnOff = ReadOnOff();
			return m_OnOff;
		}

		public MTBOnOff Get3200K()
		{
			if (!IsMonitoring)
				m_3200K = Read3200K();
			return m_3200K;
		}

		/// <summary>
		/// Makes the lamp active or inactive when the light path changed. The newly active lamp
		/// takes over the intensity and on/off state of otherLamp, the lamp of the path left.
		/// </summary>
		public void SetActive(bool active, MTBCtrlLamp otherLamp)
		{
			m_IsActive = active;
			if (!active || otherLamp == null)
				return;

			// no waiting: this runs on the message thread, which also delivers the acknowledgements
			int intensity = otherLamp.IsMonitoring ? otherLamp.Position : otherLamp.ReadPosition();
			MTBOnOff onOff = otherLamp.GetOnOff();
			SetPositionCmd(intensity, MTBCmdSetModes.NoWaiting, 0);
			SetOnOffCmd(onOff, MTBCmdSetModes.NoWaiting, 0);
		}
		#endregion

		#region hooks
		protected virtual bool SetOnOffCmd(MTBOnOff onOff, MTBCmdSetModes mode, int timeout)
		{
			return false;
		}

		protected virtual bool Set3200KCmd(MTBOnOff onOff, MTBCmdSetModes mode, int timeout)
		{
			return false;
		}

		protected virtual MTBOnOff ReadOnOff()
		{
			return m_OnOff;
		}

		protected virtual MTBOnOff Read3200K()
		{
			return m_3200K;
		}
		#endregion
	}
}
