using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml;

using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Base of all changers: a position 1..MaxPosition, one element per position (elements are
	/// 0-based), the settled event for synchronous moves and the magnification parameters that
	/// all changers of a device share.
	/// </summary>
	public class MTBCtrlChanger : MTBCtrlComponent
	{
	#region Construction and Initializing

		public MTBCtrlChanger(MTBCtrlDevice device)
			: base(device)
		{
			m_MagnificationParameters = s_DeviceMagnificationParameters.GetValue(device, d => new MagnificationParameters());
		}

		/// <summary>
		/// Reads the position count and the elements:
		/// &lt;MaxPosition refid="n"/&gt; and &lt;Element position="1" .../&gt; with state="Reflected|Transmitted"
		/// (RL/TL switch), open="1|0" (shutter) or ID="..." (looked up in the components files).
		/// </summary>
		public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
		{
			base.InitFromXML(node, toCompare);

			m_MaxPosition = ReadXmlInt(node, "MaxPosition", 0);
			m_Elements = new MTBCtrlChangerElement[m_MaxPosition];

			foreach (XmlElement elemNode in node.SelectNodes("Element"))
			{
				int position = Int32.Parse(elemNode.GetAttribute("position")) - 1;
				m_Elements[position] = CreateElementFromConfiguration(position, elemNode);
			}

			MTBCtrlChanger old = toCompare as MTBCtrlChanger;
			if (old != null && !ConfigurationHasChanged && old.m_MaxPosition != m_MaxPosition)
			{
				TraceConfigChanged("MaxPosition", m_MaxPosition.ToString(), old.m_MaxPosition.ToString());
				ConfigurationHasChanged = true;
			}
		}

		private MTBCtrlChangerElement CreateElementFromConfiguration(int position, XmlElement elemNode)
		{
			if (elemNode.HasAttribute("state"))
				return new MTBCtrlRLTLSwitchState(this, position,
					(MTBLightPathLocations)Enum.Parse(typeof(MTBLightPathLocations), elemNode.GetAttribute("state"), true));

			if (elemNode.HasAttribute("open"))
				return new MTBCtrlShutterState(this, position, elemNode.GetAttribute("open") == "1");

			if (elemNode.HasAttribute("ID"))
			{
				string id = elemNode.GetAttribute("ID");
				XmlNode componentNode = m_Device.Root.Configuration.ReadXMLComponentsNode("MTBComponents_Objectives.xml", "Objective", id);
				if (componentNode == null)
					componentNode = m_Device.Root.Configuration.ReadXMLComponentsNode("MTBComponents_Reflectors.xml", "Reflector", id);
				if (componentNode != null)
					return CreateElementFromXML(position, componentNode);
			}
			return null;
		}

		/// <summary>
		/// Builds the element class named by a components file node: &lt;Objective&gt;, or a
		/// &lt;Reflector&gt; whose &lt;ModuleType&gt; is Reflector, Optovar, Contrast, Beamsplitter,
		/// Filter or None. Null for any other node.
		/// </summary>
		protected MTBCtrlChangerElement CreateElementFromXML(int position, XmlNode node)
		{
			string kind = node.Name;
			if (kind == "Reflector" && node["ModuleType"] != null)
				kind = node["ModuleType"].InnerText;

			switch (kind.Trim().ToLower())
			{
				case "objective":
					return new MTBCtrlObjective(this, position, node);
				case "reflector":
					return new MTBCtrlReflector(this, position, node);
				case "optovar":
					return new MTBCtrlOptovar(this, position, node);
				case "contrast":
					return new MTBCtrlContrast(this, position, node);
				case "beamsplitter":
					return new MTBCtrlBeamSplitter(this, position, node);
				case "filter":
				case "none":
					return new MTBCtrlChangerElement(this, position, node);
			}
			return null;
		}

		/// <summary>
		/// Takes the position from the stand once when nothing monitors the changer.
		/// </summary>
		public override bool FinishInitialization()
		{
			if (!IsMonitoring)
				UpdatePosition(ReadPosition());
			return base.FinishInitialization();
		}

	#endregion

	#region Events

		public event MTBPositionChangedHandler MTBPositionChangedEvent = null;
		public event MTBPositionChangedHandler MTBPositionSettledEvent = null;
		public event MTBPositionChangedHandler MTBTargetPositionChangedEvent = null;
		public event MTBElementChangedHandler MTBElementChangedEvent = null;

	#endregion

	#region Properties

		public int Position
		{
			get { return m_Position; }
		}

		public int MaxPosition
		{
			get { return m_MaxPosition; }
		}

		public EventWaitHandle SettledEvent
		{
			get { return m_SettledEvent; }
		}

		/// <summary>
		/// Element at a position 1..MaxPosition, null when there is none.
		/// </summary>
		public MTBCtrlChangerElement GetElement(int position)
		{
			return m_Elements[position - 1];
		}

		/// <summary>
		/// Product of the factors of all changers of the device at their current positions.
		/// </summary>
		public double TotalMagnification
		{
			get { lock (MagnificationParametersSynchronizer) return m_MagnificationParameters.TotalMagnification; }
		}

		public double TotalAperture
		{
			get { lock (MagnificationParametersSynchronizer) return m_MagnificationParameters.TotalAperture; }
		}

		protected static object MagnificationParametersSynchronizer
		{
			get { return s_MagnificationParametersSynchronizer; }
		}

	#endregion

	#region Positioning

		/// <summary>
		/// Moves to a position (a step with MTBCmdSetModes.Relative); waits for the end of the move
		/// with MTBCmdSetModes.Sync. Access and locking are checked as the shutter's Expose does.
		/// </summary>
		public bool SetPosition(string clientID, int position, MTBCmdSetModes mode, int timeout)
		{
			CheckControlAccess(clientID);

			bool ok = SetPositionCmd(position, mode, timeout);

			// Refused before anything was sent (no target pending): nothing will clear the pending
			// write, so it is cleared here.
			if (!ok && m_TargetPosition == Int32.MinValue)
			{
				m_Device.UpdateComponentIsBusy(m_ID, m_IsBusy & ~BusyState.WritingIsBusy);
				m_SettledEvent.Set();
			}
			return ok;
		}

		/// <summary>
		/// Marks the write as pending and resets the settled event; the completion of the command
		/// clears both. Overrides send the command after this returned true.
		/// </summary>
		protected virtual bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
		{
			m_SettledEvent.Reset();
			m_Device.UpdateComponentIsBusy(m_ID, m_IsBusy | BusyState.WritingIsBusy);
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

		/// <summary>
		/// A position reported by the stand (-1: unknown).
		/// </summary>
		public void UpdatePosition(int position)
		{
			OnPositionChanged(position);
		}

		/// <summary>
		/// The changer has settled at position: no target is pending any more.
		/// </summary>
		public void UpdateSettled(int position)
		{
			if (position != m_Position)
				OnPositionChanged(position);

			m_TargetPosition = Int32.MinValue;
			RaiseEvent(MTBPositionSettledEvent, position);
		}

		protected void OnTargetPositionChanged(int position)
		{
			RaiseEvent(MTBTargetPositionChangedEvent, position);
		}

		/// <summary>
		/// Stores the position, then raises the event.
		/// </summary>
		public virtual void OnPositionChanged(int position)
		{
			m_Position = position;
			RaiseEvent(MTBPositionChangedEvent, position);
		}

		/// <summary>
		/// Installs elem at its (0-based) position; the event passes the element.
		/// </summary>
		public virtual void OnElementChanged(MTBCtrlChangerElement elem, bool enableEvents)
		{
			m_Elements[elem.Position] = elem;

			// overrides report the total before the element is installed: count it in now
			if (elem.Position + 1 == m_Position)
				PassOnTotalMagnification(m_MagnificationParameters);

			if (enableEvents)
				RaiseEvent(MTBElementChangedEvent, elem);
		}

		/// <summary>
		/// Passes the product on: it is computed anew from 1 by asking each changer of the device
		/// in turn (its override multiplies its factor in and calls this base, which then returns).
		/// </summary>
		public virtual void UpdateTotalMagnification(MagnificationParameters magnParams)
		{
			PassOnTotalMagnification(magnParams);
		}

		private void PassOnTotalMagnification(MagnificationParameters magnParams)
		{
			lock (MagnificationParametersSynchronizer)
			{
				if (s_UpdatingTotalMagnification)
					return;

				s_UpdatingTotalMagnification = true;
				try
				{
					magnParams.TotalMagnification = 1.0;
					foreach (MTBCtrlComponent component in m_Device.Root.Components)
					{
						if (component is MTBCtrlChanger)
							((MTBCtrlChanger)component).UpdateTotalMagnification(magnParams);
					}
				}
				finally
				{
					s_UpdatingTotalMagnification = false;
				}
			}
		}

	#endregion

	#region Members

		protected int m_Position;
		protected int m_TargetPosition = Int32.MinValue;
		protected int m_MaxPosition;
		protected EventWaitHandle m_SettledEvent = new ManualResetEvent(true);
		protected MTBCtrlChangerElement[] m_Elements = new MTBCtrlChangerElement[0];
		protected Hashtable m_AvailableCmdSetModes = new Hashtable();
		protected MagnificationParameters m_MagnificationParameters;

		private static readonly object s_MagnificationParametersSynchronizer = new object();
		private static bool s_UpdatingTotalMagnification = false;
		private static readonly ConditionalWeakTable<MTBCtrlDevice, MagnificationParameters> s_DeviceMagnificationParameters =
			new ConditionalWeakTable<MTBCtrlDevice, MagnificationParameters>();

	#endregion
	}
}
