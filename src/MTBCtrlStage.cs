using System;
using System.Xml;

using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// A stage of two axes: busy while one of its axes is busy, settled when none is.
	/// </summary>
	/// <remarks>
	/// XML-Configuration: the axes by their component names
	/// <code>
	///		&lt;XAxis refid="MTBStageAxisX" /&gt;
	///		&lt;YAxis refid="MTBStageAxisY" /&gt;
	/// </code>
	/// </remarks>
	public class MTBCtrlStage : MTBCtrlComponent
	{
		#region members
		protected bool m_IsCan29 = false;
		private string m_XAxisName;
		private string m_YAxisName;
		private MTBCtrlAxis m_XAxis = null;
		private MTBCtrlAxis m_YAxis = null;
		#endregion

		#region constructor
		public MTBCtrlStage(MTBCtrlDevice device)
			: base(device)
		{
		}
		#endregion

		#region events
		public event MTBStageSettledHandler MTBPositionSettledEvent = null;
		#endregion

		#region properties
		public MTBCtrlAxis XAxis
		{
			get { return m_XAxis; }
		}

		public MTBCtrlAxis YAxis
		{
			get { return m_YAxis; }
		}
		#endregion

		#region initialization
		public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
		{
			base.InitFromXML(node, toCompare);
			m_XAxisName = ReadXmlRefid(node, "XAxis");
			m_YAxisName = ReadXmlRefid(node, "YAxis");
		}

		public override void Init()
		{
			base.Init();
			if (m_XAxisName != null)
				m_XAxis = m_Device.GetComponentFullConfig(m_XAxisName) as MTBCtrlAxis;
			if (m_YAxisName != null)
				m_YAxis = m_Device.GetComponentFullConfig(m_YAxisName) as MTBCtrlAxis;
		}
		#endregion

		#region axes
		/// <summary>
		/// An axis changes its busy state to state. An axis that becomes busy calls this before it
		/// stores its state, one that becomes idle after, so state and the axes' states together
		/// give the stage's.
		/// </summary>
		public void UpdateBusy(BusyState state)
		{
			BusyState stageState = state;
			if (m_XAxis != null)
				stageState |= m_XAxis.IsBusyState;
			if (m_YAxis != null)
				stageState |= m_YAxis.IsBusyState;
			m_Device.UpdateComponentIsBusy(m_ID, stageState);
		}

		/// <summary>
		/// An axis settled: the stage settled when no axis is busy.
		/// </summary>
		public void UpdateSettled()
		{
			if ((m_XAxis != null && m_XAxis.IsBusy) || (m_YAxis != null && m_YAxis.IsBusy))
				return;

			RaiseEvent(MTBPositionSettledEvent);
		}
		#endregion
	}
}
