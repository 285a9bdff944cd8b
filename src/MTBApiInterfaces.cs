/*
 * Declares the API's component interfaces. Most are empty: IMTBFocus exposes its mapping,
 * IMTBObjectiveChanger one event and IMTBShutter four Expose overloads.
 */
using System;

namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// Focus mapping (no member is used by the drivers).
    /// </summary>
    public interface IMTBFocusMapping
    {
    }

    public interface IMTBFocus
    {
        IMTBFocusMapping Mapping { get; }
    }

    public interface IMTBShutter
    {
        bool Expose(int exposeTime, MTBCmdSetModes mode);
        bool Expose(int exposeTime, MTBCmdSetModes mode, int timeout);
        bool Expose(string clientID, int exposeTime, MTBCmdSetModes mode);
        /// <summary>
        /// The overloads differ only in whether a client ID and a timeout are given; Program calls
        /// its shutter with this argument list.
        /// </summary>
        bool Expose(string clientID, int exposeTime, MTBCmdSetModes mode, int timeout);
    }

    public interface IMTBObjectiveChanger
    {
        event MTBObjectiveChangerOilStopChangedHandler MTBOilStopChangedEvent;
    }

    public interface IMTBReflectorChanger
    {
    }

    public interface IMTBOptovarChanger
    {
    }

    public interface IMTBStageAxis
    {
    }
}
