/*
 * Drives the optovar changer on a CAN stand and folds the selected optovar's magnification into
 * the shared magnification parameters. OnPositionChanged corrects the running total after a move,
 * and UpdateTotalMagnification adds this changer's factor when the total is rebuilt.
 */
using System.Timers;

using CZCANSRVLib;

using ZENLELIO.MTB.Api;


namespace ZENLELIO.MTB.MicControl
{
	public class MTBCtrlOptovarChangerCan29Stands : MTBCtrlChangerCan29Stands, IMTBOptovarChanger
	{
		public MTBCtrlOptovarChangerCan29Stands(MTBCtrlDevice device)
			: base(device)
		{
        }

		public override void OnPositionChanged(int nPosition)
		{
			if (nPosition == Position)
				return;

			base.OnPositionChanged(nPosition);
			if (nPosition >= 0)
			{
				double tlMag = 1.0;			// magnification of the tubelens 

				double currentOvtMag = 1.0;

				lock (MagnificationParametersSynchronizer)
				{
					tlMag = m_MagnificationParameters.TubelensMagnification;
					//---
					if ((nPosition > 0) && (m_Elements[nPosition - 1] is MTBCtrlOptovar))
						currentOvtMag = ((MTBCtrlOptovar)(m_Elements[nPosition - 1])).Magnification;

					// The previous factor kept in TubelensMagnification is divided out. For
					// example, a total of 200 at 1.0 that moves to a 1.6x optovar gives 200 / 1.0
					// * 1.6 = 320. Position 0 or a non-optovar element counts as 1x.
					double totMag = (m_MagnificationParameters.TotalMagnification / tlMag) * currentOvtMag;
					//---
					m_MagnificationParameters.TotalMagnification = totMag;
					m_MagnificationParameters.TubelensMagnification = currentOvtMag;

					base.UpdateTotalMagnification(m_MagnificationParameters);
				}
			}
		}


		public override void UpdateTotalMagnification(MagnificationParameters magnParams)
		{
			double currentOvtMag = 1.0;

			lock (MagnificationParametersSynchronizer)
			{
				if ((m_Position > 0) && (m_Elements[m_Position - 1] is MTBCtrlOptovar))
					currentOvtMag = ((MTBCtrlOptovar)(m_Elements[m_Position - 1])).Magnification;

				//---
				magnParams.TotalMagnification *= currentOvtMag;
				magnParams.TubelensMagnification = currentOvtMag;

				base.UpdateTotalMagnification(magnParams);
			}
		}
	}
}
