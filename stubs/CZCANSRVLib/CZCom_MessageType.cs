// Stand-in for the CAN server's interop library: message types. No hardware is driven.
namespace CZCANSRVLib
{
    /// <summary>
    /// Frame types of the CAN server. The stand family uses one frame type for everything, so all
    /// names are one value.
    /// </summary>
    public enum CZCom_MessageType
    {
        Can_29_Std_A_Msg = 1,
        CZCom_MsgType_Event = Can_29_Std_A_Msg,
        CZCom_MsgType_Info = Can_29_Std_A_Msg,
        CZCOM_MSG_TYPE_DATA = Can_29_Std_A_Msg,
        CZCOM_NrMsg = Can_29_Std_A_Msg,
        CZCom_MsgType_Answer = Can_29_Std_A_Msg,
        SendMsg = Can_29_Std_A_Msg
    }
}
