/*
 * Drives the RL/TL light-path switch on a CAN stand and keeps the matching halogen lamp active.
 * InitFromXML finds the RL position and Init looks up both lamps. FinishInitialization sets the
 * lamp flags from the position read, and OnPositionChanged switches the lamps after each move.
 */
using log4net;

using ZENLELIO.MTB.Api;
using CZCANSRVLib;
using System.Timers;
using System.Xml;


namespace ZENLELIO.MTB.MicControl
{
	public class MTBCtrlRLTLSwitchCan29Stands : MTBCtrlChangerCan29Stands
	{

		private MTBCtrlLampCan29Stands m_HalogenLampTL = null;
		private MTBCtrlLampCan29Stands m_HalogenLampRL = null;

		private int m_PositionRL;


		public MTBCtrlRLTLSwitchCan29Stands( MTBCtrlDevice device )
			: base( device )
		{
		}

		public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
		{
			if (log.IsDebugEnabled)
				log.Debug("InitFromXML");
			
			// After the base call, the state of element 0 decides the mapping: Reflected makes
			// position 1 the RL position, otherwise position 2 is.
			base.InitFromXML(node, toCompare);

			//---
			if (((MTBCtrlRLTLSwitchState)(m_Elements[0])).State == MTBLightPathLocations.Reflected)
				m_PositionRL = 1;
			else
				m_PositionRL = 2;
		}


		public override void Init()
		{
			base.Init();
			// Later uses check each lamp for null, so either one may be absent.
			m_HalogenLampTL = (MTBCtrlLampCan29Stands)m_Device.Root.GetComponentFullConfig("MTBTLHalogenLamp");
			m_HalogenLampRL = (MTBCtrlLampCan29Stands)m_Device.Root.GetComponentFullConfig("MTBRLHalogenLamp");
		}

		public override bool FinishInitialization()
		{
			if (!base.FinishInitialization())
				return false;

			// Without Global or Own access the lamp flags are left as they are, but initialization
			// still succeeds.
			if ((m_Accessibility & (MTBAccessibility.Global | MTBAccessibility.Own)) == 0)
				return true;

			if (ReadPosition() == m_PositionRL)
			{
				if (m_HalogenLampRL != null)
					m_HalogenLampRL.IsActive = true;
				if (m_HalogenLampTL != null)
					m_HalogenLampTL.IsActive = false;
			}
			else
			{
				if (m_HalogenLampRL != null)
					m_HalogenLampRL.IsActive = false;
				if (m_HalogenLampTL != null)
					m_HalogenLampTL.IsActive = true;
			}

			return true;
		}

		public override void OnPositionChanged(int position)
		{
			base.OnPositionChanged(position);
			// Until the configuration is initialized only the base handling runs and no lamp is
			// switched.
			if (!m_Device.Root.Configuration.IsInitialized)
				return;		// in case of starting the kernel

			if (position == m_PositionRL)
			{
				// The lamp switched on gets the other lamp as its second argument, and the lamp
				// switched off gets null.
				if (m_HalogenLampRL != null)
					m_HalogenLampRL.SetActive(true, m_HalogenLampTL);
				if (m_HalogenLampTL != null)
					m_HalogenLampTL.SetActive(false, null);
			}
			else
			{
				if (m_HalogenLampRL != null)		// m_HalogenLampRL might be null in case of switching a camera from TL to RL
					m_HalogenLampRL.SetActive(false, null);
				if (m_HalogenLampTL != null)
					m_HalogenLampTL.SetActive(true, m_HalogenLampRL);
			}
		}

		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
	}
}
