using System;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Busy flags of a component. 0 means idle; the other values are single bits.
    /// </summary>
    [Flags]
    public enum BusyState
    {
        Idle = 0,
        NotBusy = Idle,
        No_Busy = Idle,
        Busy = 0x01,
        Moving = 0x02,
        Homing = 0x04,
        ReadingIsBusy = 0x08,
        WritingIsBusy = 0x10
    }
}
