namespace ArcEngine.ArcCmds.User.Operating.Mail
{
    /// <summary>
    /// A letter being composed or stored. Text fields start empty, because composing moves on by
    /// checking which of them is still empty.
    /// </summary>
    public sealed class Letter
    {
        public string To { get; set; } = string.Empty;
        public string From { get; set; } = string.Empty;
        public string Subject { get; set; } = string.Empty;
        public string Body { get; set; } = string.Empty;
        public bool PvtFlag { get; set; }
        public bool RtnRcptFlag { get; set; }
    }
}
