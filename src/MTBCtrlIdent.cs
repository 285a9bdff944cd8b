using System;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Root of every configured object (device or component). InitFromXML gets the previous
    /// configuration object as this type to compare against.
    /// </summary>
    public class MTBCtrlIdent
    {
    }
}
