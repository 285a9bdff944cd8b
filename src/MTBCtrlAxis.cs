/*
 * Holds the cached state of a stage or focus axis (load/work type, limit flags, closed loop,
 * continual speed and acceleration) and raises its limit and load/work events. The public entries
 * check the client's control access and then call virtual hooks. In this class the hooks only
 * store or return the cached fields and report true. A hardware-specific axis overrides the hooks
 * to talk to the device. GetClosedLoop refreshes the cache from ReadClosedLoop only while
 * monitoring is off.
 */
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Base of the axes (focus, stage axes): load/work position, software and hardware limits,
	/// closed loop, continual speed and acceleration, and their events.
	/// </summary>
	public class MTBCtrlAxis : MTBCtrlContinual
	{
		#region members
		protected MTBCalibrationModes m_CalibrationModes;
		protected MTBCalibrationModes m_CalibrationMode;
		protected bool m_HasLoadWork = false;
		protected MTBLoadWorkPosition m_LoadWorkType = MTBLoadWorkPosition.NoLoadWork;
		protected MTBLimits m_HasSWLimit = MTBLimits.NoLimit;
		protected int m_UpperSWLimit = 0;
		protected int m_LowerSWLimit = 0;
		protected MTBLimits m_IsOnSWLimit = MTBLimits.NoLimit;
		protected MTBLimits m_IsOnHWLimit = MTBLimits.NoLimit;
		protected bool m_IsUpperSWLimitEnabled = false;
		protected bool m_IsLowerSWLimitEnabled = false;
		protected bool m_HasContinualAcceleration = false;
		protected int m_MeasurementOrigin = 0;
		protected MTBDirection m_CoordinateDirection = MTBDirection.Positive;
		protected int m_InvertDirectionSimulated = 1;
		protected MTBOnOff m_ClosedLoopOnOff = MTBOnOff.Off;
		protected int m_ContinualSpeed = 0;
		protected int m_ContinualAcceleration = 0;
		#endregion

		#region constructor
		public MTBCtrlAxis(MTBCtrlDevice device)
			: base(device)
		{
		}
		#endregion

		#region events
		public event MTBLimitReachedHandler MTBSWLimitReachedEvent = null;
		public event MTBLimitReachedHandler MTBHWLimitReachedEvent = null;
		public event MTBLoadWorkChangedHandler MTBLoadWorkChangedEvent = null;

		/// <summary>
		/// Raises the software limit event; called on a change only.
		/// </summary>
		public void OnSWLimitReached(bool reached, MTBLimits limit)
		{
			RaiseEvent(MTBSWLimitReachedEvent, reached, limit);
		}

		public void OnHWLimitReached(bool reached, MTBLimits limit)
		{
			RaiseEvent(MTBHWLimitReachedEvent, reached, limit);
		}

		public void OnLoadWorkChanged(MTBLoadWorkPosition loadWork)
		{
			RaiseEvent(MTBLoadWorkChangedEvent, loadWork);
		}
		#endregion

		#region properties (cached state; setting sends nothing)
		public MTBLimits IsOnSWLimit
		{
			get { return m_IsOnSWLimit; }
			set { m_IsOnSWLimit = value; }
		}

		public MTBLimits IsOnHWLimit
		{
			get { return m_IsOnHWLimit; }
			set { m_IsOnHWLimit = value; }
		}

		public MTBLoadWorkPosition LoadWorkType
		{
			get { return m_LoadWorkType; }
			set { m_LoadWorkType = value; }
		}

		public MTBOnOff ClosedLoop
		{
			get { return m_ClosedLoopOnOff; }
			set { m_ClosedLoopOnOff = value; }
		}

		/// <summary>
		/// Returns the same field as the LoadWorkType property.
		/// </summary>
		public MTBLoadWorkPosition GetLoadWork()
		{
			return m_LoadWorkType;
		}
		#endregion

		#region public entries
		/// <summary>
		/// The cached closed loop state while monitoring, else read from the hardware.
		/// </summary>
		public MTBOnOff GetClosedLoop()
		{
			// The value that is read overwrites the cache, so monitoring that starts later first
			// returns the last value read. With the base ReadClosedLoop, this only rereads the
			// cached field.
			if (!IsMonitoring)
				m_ClosedLoopOnOff = ReadClosedLoop();
			return m_ClosedLoopOnOff;
		}

		public bool SetContinualSpeed(string clientID, int speed)
		{
			// Access is checked before the hook runs. The result is the hook's own result, which
			// in this class is always true.
			CheckControlAccess(clientID);
			return SetContinualSpeedCmd(speed);
		}

		public bool SetContinualAcceleration(string clientID, int accel)
		{
			CheckControlAccess(clientID);
			return SetContinualAccelerationCmd(accel);
		}
		#endregion

		#region hooks
		/// <summary>
		/// In this class it only returns the cache, so an axis without an override reports whatever
		/// was last set through ClosedLoop.
		/// </summary>
		protected virtual MTBOnOff ReadClosedLoop()
		{
			return m_ClosedLoopOnOff;
		}

		public virtual int ReadContinualSpeed()
		{
			return m_ContinualSpeed;
		}

		public virtual bool SetContinualSpeedCmd(int speed)
		{
			// Stored without a range check. An override can send the value first and call this to
			// cache it only after a successful send.
			m_ContinualSpeed = speed;
			return true;
		}

		public virtual int ReadContinualAcceleration()
		{
			return m_ContinualAcceleration;
		}

		public virtual bool SetContinualAccelerationCmd(int accel)
		{
			m_ContinualAcceleration = accel;
			return true;
		}

		/// <summary>
		/// The settle handling of the continual base, for overrides of OnPositionSettled.
		/// </summary>
		protected void OnPositionSettledRaw(int position)
		{
			// Calling base here is not virtual, so an override of OnPositionSettled can use this
			// to reach the continual handling without calling itself again.
			base.OnPositionSettled(position);
		}
		#endregion
	}
}
