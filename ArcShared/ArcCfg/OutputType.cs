namespace ArcShared.ArcCfg
{
    /// <summary>
    /// How a user receives one kind of live traffic (DX, announcements, WX, WWV, WCY, talk).
    /// Off sends nothing; On sends the text line. AR17 and XML are the DX output forms for client
    /// programs: AR17 sends the node's AR-format line, XML the client XML record.
    /// </summary>
    public enum OutputType
    {
        Off = 0,
        On = 1,
        AR17 = 2,
        XML = 3
    }
}
