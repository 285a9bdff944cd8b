namespace ZENLELIO.MTB.MicControl.Simulation
{
    // Layout of the changer messages: payload offsets, sub-commands and addresses.

    #region Payload offsets

    public enum AccReq
    {
        ClientID = 0,
        AccessCode = 1,
        LockTimeout = 5
    }

    public enum SelectedPositionNr
    {
        Status = 1
    }

    public enum PostionReached
    {
        Status = 1
    }

    public enum StatusMsg
    {
        Status = 1
    }

    public enum SPNr
    {
        SdRspError = 4
    }

    public enum DevProp
    {
        Value = 1
    }

    #endregion

    #region Sub-commands and addresses

    public enum SubCommand
    {
        AccessRequest = 1,
        SelectedPositionNr = 2,
        PositionReached = 3,
        Status = 4,
        SetDataPtRsp = 1,
        CommandErrorCode = 17
    }

    public enum NodeAddress
    {
        MainCtrl = 16,          // source address of the controller
        Motorization = 24       // command class of a read
    }

    public enum CanDevices
    {
        SendToAll = 0,
        SendToCannonical = 1
    }

    #endregion
}
