using System;

namespace ArcEngine.ArcCmds;

/// <summary>
/// The received part of a command: the line as received and its words. Words are separated by
/// spaces or slashes, so "SH/DX 20" and "SH DX 20" both give "SH", "DX", "20".
/// </summary>
public sealed class RxNodeUserCmd
{
    private static readonly char[] Separators = { ' ', '/' };
    private string _msg = string.Empty;

    /// <summary>
    /// Setting the line also splits it into words.
    /// </summary>
    public string Msg
    {
        get { return _msg; }
        set
        {
            _msg = value ?? string.Empty;
            Split = _msg.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public string[] Split { get; private set; } = new string[0];

    /// <summary>
    /// Node lookup key: the first XML tag for XML messages ("&lt;ARC_Node_Dx&gt;..." gives
    /// "ARC_Node_Dx", read as the ARX link reads it), otherwise the first four characters
    /// ("PC11^..." gives "PC11").
    /// </summary>
    public string CmdKey
    {
        get
        {
            if (_msg.StartsWith("<", StringComparison.Ordinal))
            {
                return ArcShared.ArcUtils.UtilsXml.GetFirstTag(_msg) ?? string.Empty;
            }
            return _msg.Length > 4 ? _msg.Substring(0, 4) : _msg;
        }
    }

    /// <summary>
    /// The text after the first start words with runs of white space made single spaces and the
    /// ends trimmed; slashes inside it are kept, so "SET/STATION/NEEDS CW VP8/H,  JY" gives
    /// "VP8/H, JY" for start 4. Empty when there is nothing after those words.
    /// </summary>
    public string GetMsgEnd(int start)
    {
        return string.Join(" ", TextAfterWords(start, true).Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// The text after the first start words, exactly as received, so spacing, slashes and
    /// brackets inside an expression are kept.
    /// </summary>
    public string GetRawMsgEnd(int start)
    {
        return TextAfterWords(start, true);
    }

    /// <summary>
    /// Like GetRawMsgEnd, but only spaces separate the skipped words, so a slash in the first
    /// words is part of a word.
    /// </summary>
    public string GetMsgEnd2(int start)
    {
        return TextAfterWords(start, false);
    }

    private string TextAfterWords(int words, bool slashSeparates)
    {
        int i = 0;
        for (int word = 0; word < words; word++)
        {
            while (i < _msg.Length && IsSeparator(_msg[i], slashSeparates)) i++;
            while (i < _msg.Length && !IsSeparator(_msg[i], slashSeparates)) i++;
        }
        while (i < _msg.Length && IsSeparator(_msg[i], slashSeparates)) i++;
        return _msg.Substring(i);
    }

    private static bool IsSeparator(char c, bool slashSeparates)
    {
        return c == ' ' || (slashSeparates && c == '/');
    }
}
