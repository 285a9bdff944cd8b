using System;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Microscope manager of a CAN29 stand; the stand-specific hooks are in the drivers derived
    /// from it.
    /// </summary>
    public class MTBCtrlCan29MicroscopeManager : MTBCtrlMicroscopeManager
    {
        #region constructor

        public MTBCtrlCan29MicroscopeManager(MTBCtrlDevice device)
            : base(device)
        {
        }

        #endregion // constructor
    }
}
