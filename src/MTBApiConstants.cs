namespace MTBApi
{
    public static class MTBCanPortDevice
    {
        /// <summary>Source address of the controller (this program) on the bus.</summary>
        public const int CONTROLLER_NODE_ADR = 16;
    }

    public static class MTBDeviceBase
    {
        /// <summary>Command class of a read with several answer frames.</summary>
        public const int DEVICE_MT_ID = 21;
    }
}
