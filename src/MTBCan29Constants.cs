namespace ZENLELIO.MTB.MicControl
{
    #region Changer commands

    /// <summary>
    /// Command and sub-command numbers of the changers.
    /// </summary>
    public static class Command
    {
        public enum Read
        {
            MaxPositionValue_Can29Stands_Changer = 11,          // sub-command
            SelectedPosition_Can29Stands_Changer = 0xA1         // command number
        }

        public enum Write
        {
            GotoPosition_Can29Stands_Changer = 0xA0             // command number
        }
    }

    /// <summary>
    /// Command classes of incoming messages (events 7, write acknowledges 8) and the info-string
    /// command number.
    /// </summary>
    public enum CommandClass
    {
        cmdClassSW = 2,
        ACCESS_REQ = 7,
        cmdClassCan29Monitoring = ACCESS_REQ,
        SD_CMD_REQ = 8,
        cmdClassSys = SD_CMD_REQ
    }

    #endregion

    #region Microscope manager messages

    public enum MTBMessageCommandClass
    {
        SystemClass = 16,       // source address of the controller
        ControlClass = 24,
        ExecutiveClass = 24
    }

    public enum MTBMessageCanCommands
    {
        ReadExecutiveParfocalValue = 0x15,
        ControlGetContrastMethods = 0x30,
        ControlGetContrastMethod = 0x31,
        ControlSetContrastMode = 0x32,
        ControlHotkey = 0x33,
        ControlDescriptor = 0xA0,
        ControlCentralSafety = 0xA6
    }

    public enum MTBMessageDescriptors
    {
        CentralSafety_Version = 1,
        CentralSafety_Mode = 2,
        CentralSafety_StatusByte = 3,
        Executive_CorrectionPosition = 0x36
    }

    public enum MTBMessageParameterType
    {
        OnOffType = 1
    }

    public enum MTBCentralSafetyMode
    {
        CentralSafety_Box = 1,
        CentralSafety_Hood = 2
    }

    #endregion

    #region Device

    public static class MTBServices
    {
        public enum CanNode
        {
            BIOS = 0x15
        }
    }

    public static class MTBCanPortDevice
    {
        /// <summary>Command number of the BIOS statistics read.</summary>
        public const int DEVICE_GET_STATISTICS = 0xA0;
    }

    #endregion
}
