/*
 * Declares the handler signatures that components use to report changes to subscribers, such as
 * position, busy, locking, limits, modes, key labels and correction values.
 */
using System;

namespace ZENLELIO.MTB.Api
{
    // Event delegates of the components, one per signature.

    public delegate void MTBObjectiveChangerOilStopChangedHandler(bool state);

    public delegate void MTBPositionChangedHandler(int position);

    public delegate void MTBBusyChangedHandler(bool busy);

    public delegate void MTBLockingChangedHandler(bool locked);

    /// <summary>
    /// Carries the error code together with the message text, the same pair an MTBException holds
    /// in Code and Message.
    /// </summary>
    public delegate void MTBErrorHandler(MTBExceptionCode code, string message);

    public delegate void MTBOnOffChangedHandler(MTBOnOff onOff);

    public delegate void MTBLimitReachedHandler(bool reached, MTBLimits limit);

    public delegate void MTBLoadWorkChangedHandler(MTBLoadWorkPosition loadWork);

    public delegate void MTBLaserSafetyChangedHandler(MTBLaserSafety laserSafety);

    public delegate void MTBContrastManagerModeChangedHandler(MTBContrastManagerModes mode);

    public delegate void MTBContrastManagerContrastMethodsChangedHandler(MTBContrastManagerContrastMethods methods);

    public delegate void MTBLightManagerModeChangedHandler(MTBLightManagerModes mode);

    public delegate void MTBKeyFunctionsLabelChangedHandler(int keyIndex, string label);

    public delegate void MTBKeyFunctionsExecuteHandler(int keyIndex);

    /// <summary>
    /// componentPositions names the set of positions the value belongs to, as raised by the
    /// parfocal and parcentral Z, X and Y events.
    /// </summary>
    public delegate void MTBParfocalParcentralValueChangedHandler(int[] componentPositions, int value);

    public delegate void MTBObjectiveProtectionChangedHandler(bool locked);

    public delegate void MTBElementChangedHandler(object element);
}
