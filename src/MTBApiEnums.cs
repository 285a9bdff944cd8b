using System;

namespace ZENLELIO.MTB.Api
{
    #region On/off and command modes

    /// <summary>
    /// Switch state. The OnOff/OnOn and MTBOff/MTBOn spellings are aliases of Off/On.
    /// </summary>
    public enum MTBOnOff
    {
        Off = 0,
        On = 1,
        OnOff = Off,
        OnOn = On,
        MTBOff = Off,
        MTBOn = On
    }

    /// <summary>
    /// Modes of a set command; each mode is its own bit.
    /// </summary>
    [Flags]
    public enum MTBCmdSetModes
    {
        Sync = 0x0001,
        NoWaiting = 0x0002,
        Relative = 0x0004,
        Normal = 0x0008,
        Fastest = 0x0010,
        Slowest = 0x0020,
        NoOptimization = 0x0040,
        IgnoreFreeWheel = 0x0080,
        SetRelative = 0x0100,
        SetAbsolute = 0x0200,
        SetHard = 0x0400,
        SetWithoutLoad = 0x0800,
        SetWithoutSWLimits = 0x1000
    }

    #endregion

    #region Axes

    [Flags]
    public enum MTBCalibrationModes
    {
        CalibrationIsNeverDone = 0x01,
        CalibrationIsAlwaysDone = 0x02,
        Load = 0x04,
        Home = 0x08,
        HP32769 = 0x10,
        ToBeCalibrated = 0x20
    }

    /// <summary>
    /// Limits of an axis. None/OffNone are aliases of NoLimit, VirtBoth is Lower | Upper.
    /// </summary>
    [Flags]
    public enum MTBLimits
    {
        NoLimit = 0x00,
        None = NoLimit,
        OffNone = NoLimit,
        Lower = 0x01,
        Upper = 0x02,
        VirtBoth = Lower | Upper,
        SWNegLimit = 0x04,
        SWPosLimit = 0x08,
        HWNegLimit = 0x10,
        HWPosLimit = 0x20
    }

    /// <summary>
    /// Load/work position of an axis. None is NoLoadWork, MTBLoad is userAXIS_LOAD.
    /// </summary>
    public enum MTBLoadWorkPosition
    {
        NoLoadWork = 0,
        None = NoLoadWork,
        userAXIS_LOAD = 1,
        MTBLoad = userAXIS_LOAD,
        userAXIS_WORK = 2,
        Near = 3
    }

    public enum MTBDirection
    {
        Positive = 0,
        Forward = Positive
    }

    #endregion

    #region Components

    /// <summary>
    /// Motorization, values 0..3 as the stand reports them (status bits 2-3).
    /// </summary>
    public enum MTBMotorization
    {
        None = 0,
        ManuallyOperated = None,
        PCMotorized = 1,
        Motorized = 2,
        CanOpenMotorized = 3
    }

    [Flags]
    public enum MTBAccessibility
    {
        Global = 0x01,
        Own = 0x02,
        SrcStage = 0x04
    }

    /// <summary>
    /// Error codes of the API (HRESULT-like).
    /// </summary>
    public enum MTBExceptionCode : int
    {
        MTBCfgFileExcpt = unchecked((int)0x80041003),
        InitFromHardwareExcpt = unchecked((int)0x80041020),
        HardwareFailure = unchecked((int)0x80041021),
        MTBMethodFailed = unchecked((int)0x80041022),
        StageInitFailed = unchecked((int)0x80041023),
        ComponentConfigurationError = unchecked((int)0x80041004),
        XMLError = unchecked((int)0x80041005),
        NotControllable = unchecked((int)0x80041030),
        ResourceOccupied = unchecked((int)0x80041031),
        WrongLockingID = unchecked((int)0x80041032),
        ErrClientAlreadyLocked = unchecked((int)0x80041033),
        ErrClientNotAvailable = unchecked((int)0x80041034),
        ErrNoInitializedCmd = unchecked((int)0x80041040),
        ErrAxis = unchecked((int)0x80041041),
        ErrCan29Device = unchecked((int)0x80041042)
    }

    #endregion

    #region Changer elements

    /// <summary>
    /// Contrast methods; names as the stand writes them (comma lists are parsed).
    /// </summary>
    [Flags]
    public enum MTBContrastTypes
    {
        None = 0x00,
        BF = 0x01,
        DF = 0x02,
        PH = 0x04,
        DIC = 0x08,
        POL = 0x10,
        FL = 0x20
    }

    /// <summary>
    /// Immersion media; names as the stand writes them.
    /// </summary>
    public enum MTBObjectiveImmersionTypes
    {
        Air = 0,
        Oil = 1,
        Water = 2,
        Glycerin = 3,
        Multi = 4
    }

    /// <summary>
    /// Objective features; names as the stand writes them (comma lists are parsed).
    /// </summary>
    [Flags]
    public enum MTBObjectiveFeatures
    {
        None = 0x00,
        Plan = 0x01,
        Achromat = 0x02,
        Apochromat = 0x04,
        Fluor = 0x08,
        CorrectionCollar = 0x10,
        Iris = 0x20
    }

    /// <summary>
    /// Reflector features, one descriptor byte.
    /// </summary>
    [Flags]
    public enum MTBReflectorFeatures : byte
    {
        None = 0x00,
        Fluorescence = 0x01,
        Brightfield = 0x02,
        Darkfield = 0x04,
        Polarization = 0x08,
        DIC = 0x10
    }

    public enum MTBLightPathLocations
    {
        Reflected = 0,
        Transmitted = 1
    }

    #endregion

    #region Microscope manager

    public enum MTBLaserSafety
    {
        MTB_SAFETY_DEACTIVATED = 0,
        MTB_SAFETY_INTERRUPTABLE = 1,
        MTB_SAFETY_NOTINTERRUPTABLE = 2
    }

    [Flags]
    public enum MTBLightManagerModes
    {
        MTBClassic = 0x01,
        MTBFix3200KSafeMode = 0x02,
        MTBFix5000KSafeMode = 0x04,
        MTBLEDFix6500KSafeMode = 0x08
    }

    [Flags]
    public enum MTBContrastManagerModes
    {
        MTBManual = 0x01,
        MTBAutoLiveOnly = 0x02,
        MTBAuto = 0x04,
        MTBDirectControlled = 0x08
    }

    [Flags]
    public enum MTBContrastManagerContrastMethods
    {
        Off = 0x000,
        TL_BF_On = 0x001,
        TL_PH_On = 0x002,
        TL_DF_On = 0x004,
        TL_DIC_On = 0x008,
        TL_POL_On = 0x010,
        RL_BF_On = 0x020,
        RL_FL_On = 0x040,
        RL_DF_On = 0x080,
        RL_LC_On = 0x100,
        RL_POL_On = 0x200
    }

    #endregion
}
