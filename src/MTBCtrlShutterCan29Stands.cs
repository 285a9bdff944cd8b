/*
 * Controls a two-position shutter on a CAN stand that opens for a timed exposure and then closes.
 * ExposeCmd opens the shutter if needed. In Sync mode it then waits and closes on the calling
 * thread; otherwise it queues CloseShutter on the thread pool. The four Expose overloads check
 * access and locking before calling it.
 */
using System;
using System.Threading;

using ZENLELIO.MTB.Api;
using CZCANSRVLib;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBCtrlShutterCan29Stands : MTBCtrlChangerCan29Stands, IMTBShutter
    {
        /// <summary>
        /// The position that opens the shutter, set on the first exposure from element 0: open
        /// gives 1, otherwise 2. The other position closes the shutter.
        /// </summary>
        short m_OpenPos = -1;

        public MTBCtrlShutterCan29Stands(MTBCtrlDevice device)
            : base(device)
        {
            m_AvailableCmdSetModes["EXPOSE"] = MTBCmdSetModes.NoWaiting;
        }

		public bool ExposeCmd(int exposeTime, MTBCmdSetModes mode, int timeout)
		{
			if (m_OpenPos == -1)
			{
				if (((MTBCtrlShutterState)(m_Elements[0])).Open == true)
					m_OpenPos = 1;
				else
					m_OpenPos = 2;
			}

			this.m_SettledEvent.Reset();
			int position;
			// While monitoring, the cached position is used instead of a device read.
			if (IsMonitoring == true)
				position = m_Position;
			else
				position = ReadPosition();
			if (position != m_OpenPos)
			{
				// If opening fails, false is returned and no close is scheduled.
				if (!SetPositionCmd(m_OpenPos, mode, timeout))
					return false;
			}

			if ((mode & MTBCmdSetModes.Sync) == MTBCmdSetModes.Sync)
			{
				// exposeTime is in milliseconds and becomes 100 ns ticks (for example, 50 ms gives
				// 500000 ticks), counted as a long so it cannot overflow.
				long exposeTicks = exposeTime * TimeSpan.TicksPerMillisecond;
				DateTime startTime = DateTime.UtcNow;
				// Timing starts when the open command returns and blocks the caller in 10 ms
				// sleeps. The shutter therefore stays open at least exposeTime, overshooting by up
				// to about one sleep. The close result is not checked.
				while ((DateTime.UtcNow - startTime).Ticks < exposeTicks)
				{
					Thread.Sleep(10);
				}
				SetPositionCmd((m_OpenPos == 1) ? 2 : 1, mode, timeout);
			}
			else
			{
				Object[] parameters = new Object[] { exposeTime, mode, timeout };
				// The array order exposeTime, mode, timeout must match the unpacking in
				// CloseShutter. The caller gets true as soon as the job is queued.
				ThreadPool.QueueUserWorkItem(new WaitCallback(CloseShutter), parameters);
			}
			return true;
		}


		public void CloseShutter( Object param )
		{
			int exposeTime = (int)((Object[])param)[0];
			MTBCmdSetModes mode = (MTBCmdSetModes)((Object[])param)[1];
			int timeout = (int)((Object[])param)[2];

			// Timing starts only once IsBusy clears, so the time spent opening is not counted
			// against exposeTime.
			while (this.IsBusy)
			{
				Thread.Sleep(10);
			}

			long exposeTicks = exposeTime * TimeSpan.TicksPerMillisecond;
			DateTime startTime = DateTime.UtcNow;
			while ((DateTime.UtcNow - startTime).Ticks < exposeTicks)
			{
				Thread.Sleep(10);
			}
			SetPositionCmd((m_OpenPos == 1) ? 2 : 1, mode, timeout);
		}

		#region IMTBShutter Members

		/// <summary>
		/// Overloads without clientID refuse any lock, and those with clientID refuse only a lock
		/// held by another client. Overloads without a timeout pass -1.
		/// </summary>
		public bool Expose(int exposeTime, MTBCmdSetModes mode)
		{
			if ((m_Accessibility & (MTBAccessibility.Global | MTBAccessibility.Own)) == 0)
				throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"), MTBExceptionCode.NotControllable);

			if (this.IsLocked == true)		// locked by other client
				throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.ResourceOccupied);

			return ExposeCmd(exposeTime, mode, -1);
		}


		public bool Expose(int exposeTime, MTBCmdSetModes mode, int timeout)
		{
			if ((m_Accessibility & (MTBAccessibility.Global | MTBAccessibility.Own)) == 0)
				throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"), MTBExceptionCode.NotControllable);

			if (this.IsLocked == true)		// locked by other client
				throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.ResourceOccupied);

			return ExposeCmd(exposeTime, mode, timeout);
		}


		public bool Expose(string clientID, int exposeTime, MTBCmdSetModes mode)
		{
			if ((m_Accessibility & (MTBAccessibility.Global | MTBAccessibility.Own)) == 0)
				throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"), MTBExceptionCode.NotControllable);

			if (this.IsLockedForOtherClient(clientID) == true)		// locked by other client
				throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.WrongLockingID);
			
			return ExposeCmd(exposeTime, mode, -1);				
		}

		
		public bool Expose(string clientID, int exposeTime, MTBCmdSetModes mode, int timeout)
		{
			if ((m_Accessibility & (MTBAccessibility.Global | MTBAccessibility.Own)) == 0)
				throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"), MTBExceptionCode.NotControllable);

			if (this.IsLockedForOtherClient(clientID) == true)		// locked by other client
				throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.WrongLockingID);

			return ExposeCmd(exposeTime, mode, timeout);
		}

		#endregion
	}
}
