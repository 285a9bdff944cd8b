namespace MTBKernelCan29
{
    /// <summary>
    /// Command numbers (channels) of the stand's parts.
    /// </summary>
    public enum MasterAddressEnum
    {
        MSG_ID_TRAXX_0 = 0xA0,
        MSG_ID_CTXX_LAMP_0 = 0xA2,
        MSG_ID_TRAXX_1 = 0xA3
    }

    /// <summary>
    /// Node addresses on the bus.
    /// </summary>
    public enum NodeAddressEnum
    {
        Master = 16,
        Slave29 = 29
    }

    /// <summary>
    /// Command classes: read (24) and write with acknowledge (25).
    /// </summary>
    public enum DLC29Enum
    {
        Can29Readback = 24,
        Can29 = 25
    }

    public enum Cmd_NrSW
    {
        cmdApplicationIdentifier = 1
    }

    public enum Cmd_NrSys
    {
        cmd300kMotorIOTestAck = 0
    }

    /// <summary>
    /// Sub-commands of the monitoring messages (class 7).
    /// </summary>
    public enum CommandSubNr_Can29Monitoring
    {
        LockMonAck = 1,
        MotorPosMonAck = 2,
        MotorSetMonAck = 3,
        MotorStatusMonAck = 4
    }

    /// <summary>
    /// Sub-commands of the lamp channel; the locked form is the unlocked one | 0x10.
    /// </summary>
    public enum CommandSubNr_CTxx
    {
        LampThermalPosSet = 1,
        LampThermalPosRead = 11,
        LampThermalPosSetLocked = 17
    }

    /// <summary>
    /// Sub-commands of the motor parameters; the locked form is the unlocked one | 0x10.
    /// </summary>
    public enum CommandSubNr_Traxx
    {
        MotorSetParam = 0x20,
        MotorSetParamLocked = 0x30
    }
}
