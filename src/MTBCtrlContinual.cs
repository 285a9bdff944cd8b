using System;
using System.Globalization;
using System.Threading;
using System.Xml;

using CZCANSRVLib;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Base of the continual parts (lamps, servos, axes): a position inside an AD range, unit
	/// scales, the settled event for synchronous commands and the position events.
	/// </summary>
	/// <remarks>
	/// XML-Configuration (besides the component's common entries):
	/// <code>
	///		&lt;MinPositionADValue refid="+00000" /&gt;
	///		&lt;MaxPositionADValue refid="+32767" /&gt;
	///		&lt;TypADDeviation refid="+00600" /&gt;
	///		&lt;MaxADDeviation refid="0" /&gt;
	///		&lt;Scale unit="%" nativeLow="0" nativeHigh="32767" unitLow="0" unitHigh="100" /&gt;	(optional, any number)
	/// </code>
	/// </remarks>
	public class MTBCtrlContinual : MTBCtrlComponent
	{
		#region members
		protected int m_Position = 0;
		/// <summary>
		/// Int32.MinValue while no target is pending.
		/// </summary>
		protected int m_TargetPosition = Int32.MinValue;
		/// <summary>
		/// Signalled when the last command completed; reset when a command starts.
		/// </summary>
		protected EventWaitHandle m_SettledEvent = new EventWaitHandle(true, EventResetMode.ManualReset);
		protected int m_MinPositionADValue = 0;
		protected int m_MaxPositionADValue = 0;
		protected int m_TypADDeviation = 0;
		protected int m_MaxADDeviation = 0;
		protected MTBScaleCollection m_PositionScales = new MTBScaleCollection();
		protected bool m_HasOnOff = false;
		protected MTBOnOff m_OnOff = MTBOnOff.Off;
		#endregion

		#region constructor
		public MTBCtrlContinual(MTBCtrlDevice device)
			: base(device)
		{
		}
		#endregion

		#region events
		public event MTBPositionChangedHandler MTBPositionChangedEvent = null;
		public event MTBPositionChangedHandler MTBPositionSettledEvent = null;
		public event MTBPositionChangedHandler MTBTargetPositionChangedEvent = null;
		#endregion

		#region properties
		public int Position
		{
			get { return m_Position; }
		}

		public EventWaitHandle SettledEvent
		{
			get { return m_SettledEvent; }
		}

		public int TypADDeviation
		{
			get { return m_TypADDeviation; }
			set { m_TypADDeviation = value; }
		}

		public int MaxADDeviation
		{
			get { return m_MaxADDeviation; }
			set { m_MaxADDeviation = value; }
		}

		public MTBScaleCollection PositionScales
		{
			get { return m_PositionScales; }
		}
		#endregion

		#region initialization
		public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
		{
			base.InitFromXML(node, toCompare);

			m_MinPositionADValue = ReadXmlInt(node, "MinPositionADValue", m_MinPositionADValue);
			m_MaxPositionADValue = ReadXmlInt(node, "MaxPositionADValue", m_MaxPositionADValue);
			m_TypADDeviation = ReadXmlInt(node, "TypADDeviation", m_TypADDeviation);
			m_MaxADDeviation = ReadXmlInt(node, "MaxADDeviation", m_MaxADDeviation);

			foreach (XmlElement scaleNode in node.SelectNodes("Scale"))
			{
				MTBScale scale = new MTBScale(scaleNode.GetAttribute("unit"));
				scale.SetScale(Int32.Parse(scaleNode.GetAttribute("nativeLow"), CultureInfo.InvariantCulture),
					Int32.Parse(scaleNode.GetAttribute("nativeHigh"), CultureInfo.InvariantCulture),
					Double.Parse(scaleNode.GetAttribute("unitLow"), CultureInfo.InvariantCulture),
					Double.Parse(scaleNode.GetAttribute("unitHigh"), CultureInfo.InvariantCulture), false);
				m_PositionScales.Add(scaleNode.GetAttribute("unit"), scale);
			}
		}

		/// <summary>
		/// Seeds the simulated stand with this part when the device is simulated.
		/// args: simulation device, CAN id, motorization (both as strings), min AD, max AD, typical
		/// and maximum AD deviation (short).
		/// </summary>
		protected void InitSimulationComponent(XmlNode node, params object[] args)
		{
			SimulatedStand stand = args[0] as SimulatedStand;
			if (!m_Device.Simulated || stand == null)
				return;

			stand.AddSimulatedComponent((string)args[1], (string)args[2], (short)args[3], (short)args[4], (short)args[5], (short)args[6]);
		}

		/// <summary>
		/// Takes the position from the stand once when nothing monitors the part.
		/// </summary>
		public override bool FinishInitialization()
		{
			if (!IsMonitoring)
				UpdatePosition(ReadPosition());
			return base.FinishInitialization();
		}
		#endregion

		#region public entries
		/// <summary>
		/// Moves to a position (AD value); waits for the end of the move with MTBCmdSetModes.Sync.
		/// Access and locking are checked as the shutter's Expose does.
		/// </summary>
		public bool SetPosition(string clientID, int position, MTBCmdSetModes mode, int timeout)
		{
			CheckControlAccess(clientID);
			return SetPositionCmd(position, mode, timeout);
		}

		/// <summary>
		/// Moves continuously with speed (its sign gives the direction).
		/// </summary>
		public bool Move(string clientID, int speed)
		{
			CheckControlAccess(clientID);
			return MoveCmd(speed);
		}

		public bool Stop(string clientID)
		{
			CheckControlAccess(clientID);
			return StopCmd();
		}

		#endregion

		#region positioning
		/// <summary>
		/// Refuses a position outside the AD range; otherwise marks the part Moving and resets the
		/// settled event, which the completion of the command sets again. Overrides send the
		/// command after this returned true.
		/// </summary>
		public virtual bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
		{
			if (position < m_MinPositionADValue || position > m_MaxPositionADValue)
				return false;

			m_SettledEvent.Reset();
			m_Device.UpdateComponentIsBusy(m_ID, m_IsBusy | BusyState.Moving);
			return true;
		}

		/// <summary>
		/// With Sync in mode, waits for the settled event (timeout &lt;= 0: the sync timeout);
		/// false when it did not come in time.
		/// </summary>
		protected bool DoSynchronous(MTBCmdSetModes mode, int timeout)
		{
			if ((mode & MTBCmdSetModes.Sync) == 0)
				return true;

			return m_SettledEvent.WaitOne((timeout > 0) ? timeout : m_SyncTimeout);
		}

		public virtual int ReadPosition()
		{
			return m_Position;
		}

		public virtual bool MoveCmd(int speed)
		{
			return true;
		}

		public virtual bool StopCmd()
		{
			return true;
		}

		/// <summary>
		/// A position reported by the stand (-1: failed read).
		/// </summary>
		public void UpdatePosition(int position)
		{
			m_Position = position;
			RaiseEvent(MTBPositionChangedEvent, position);
		}

		/// <summary>
		/// The part has settled at position: no target is pending any more.
		/// </summary>
		public void UpdateSettled(int position)
		{
			m_Position = position;
			m_TargetPosition = Int32.MinValue;
			OnPositionSettled(position);
		}

		/// <summary>
		/// Settle hook: raises the settled event.
		/// </summary>
		public virtual void OnPositionSettled(int position)
		{
			RaiseEvent(MTBPositionSettledEvent, position);
		}

		protected void OnTargetPositionChanged(int position)
		{
			RaiseEvent(MTBTargetPositionChangedEvent, position);
		}
		#endregion
	}
}
