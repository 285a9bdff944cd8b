/*
 * Number constants for CAN messages, grouped by role. Several values repeat: 1 names home state,
 * requested position, target position 1 and reply, while 17, 0x20 and 0x30 each name both a set
 * and a return sub-command. A sub-command's meaning therefore shows only together with its command
 * class and number.
 */
namespace ZENLELIO.MTB.CzCanSrv
{
    /// <summary>
    /// CAN numbers of the servo protocol (classes, command numbers and sub-commands).
    /// </summary>
    public static class MTBCanInterface
    {
        #region Addresses and groups

        /// <summary>
        /// Same value as MTBApi.MTBCanPortDevice.CONTROLLER_NODE_ADR.
        /// </summary>
        public const short CanMainCtrlGroup = 16;
        public const short CanSimpleServoGroup1 = 0;
        public const short CanSimpleServoGroup2 = 1;

        #endregion

        #region Command classes

        public const short CanToSimpleServoGroup = 25;
        public const short CanToSimpleServoGroupNC = 27;
        /// <summary>
        /// 7 and 8 equal CommandClass ACCESS_REQ and SD_CMD_REQ.
        /// </summary>
        public const short CmdClassDefault = 7;
        public const short CmdClassDefaultReply = 8;

        #endregion

        #region Command numbers

        public const short ClsSDO_StandControl = 0xA0;
        public const short ClsSDO_StatusMessage = 0xA4;

        #endregion

        #region Sub-commands

        public const short CmdGetHomeState = 1;
        public const short CmdActPosition = 2;
        public const short CmdActSettled = 3;
        public const short CmdActStatus = 4;
        public const short CmdMaxPosition = 11;
        public const short CmdReqPosition = 1;
        public const short CmdSet_TargetPosition1 = 1;
        public const short CmdSet_LockedTarget = 17;
        public const short CmdReply = 1;
        public const short CmdReturn = 17;
        public const short CmdSet_Speed = 0x20;
        public const short CmdSet_LockedSpeed = 0x30;
        public const short CmdReturnMVSpeed = 0x20;
        public const short CmdReturnMVPos = 0x30;

        #endregion
    }
}
