/*
 * Acts as an IRC spot source. When the link opens it registers with PASS, NICK and USER, and then
 * the command of each received line drives the session: PONG for PING, JOIN after the welcome, and
 * a new nick when the current one is taken. Only message text sent to the configured channel, with
 * formatting codes removed, is returned to the caller.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using ArcInterfaces.Io;
using ArcShared.ArcIo.Tcp;
using log4net;

namespace ArcEngine.ArcIo.Mirc
{
    /// <summary>
    /// IRC spot source. Logs in with ConnectAs as nick (PASS first when a password is set),
    /// joins the channel named by ConnectTo once welcomed, answers PING, and hands over only the
    /// text of channel messages; the engine reads CQDX spots from them.
    /// </summary>
    public sealed class MircIo : TcpClient
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The nick in use; it starts as ConnectAs and gains a trailing underscore on each 433
        /// reply.
        /// </summary>
        private string _nick;

        public MircIo(IIoDeviceCfg ioCfg) : base(ioCfg)
        {
            EofChar = "\n";
        }

        /// <summary>
        /// Sends one IRC line; empty text (a keep-alive) sends nothing.
        /// </summary>
        public override bool Send(string msg)
        {
            // Empty text sends nothing but reports the link state, so a keep-alive doesn't count
            // as a failure; other text gets CRLF unless it already ends with LF.
            if (string.IsNullOrEmpty(msg)) return IsConnected;
            return base.Send(msg.EndsWith("\n", StringComparison.Ordinal) ? msg : msg + "\r\n");
        }

        protected override void OnLinkOpened()
        {
            _nick = IoCfg.ConnectAs;
            if (!string.IsNullOrEmpty(IoCfg.Password)) base.Send("PASS " + IoCfg.Password + "\r\n");
            base.Send("NICK " + _nick + "\r\n");
            base.Send("USER " + _nick + " 0 * :" + _nick + "\r\n");
        }

        protected override List<string> Frame(StringBuilder pending)
        {
            var messages = new List<string>();
            foreach (var line in base.Frame(pending))
            {
                var text = line;
                var prefix = string.Empty;
                // A leading ":" marks a sender prefix, which is cut off; a prefixed line with no
                // space, and so no command, is dropped.
                if (text.StartsWith(":", StringComparison.Ordinal))
                {
                    var space = text.IndexOf(' ');
                    if (space < 0) continue;
                    prefix = text.Substring(1, space - 1);
                    text = text.Substring(space + 1);
                }
                // The line is split into at most three parts: the command, the first parameter,
                // and the rest with its spaces kept, e.g. "PRIVMSG", "#dx", ":CQ DX test".
                var parts = text.Split(new[] { ' ' }, 3);
                switch (parts[0].ToUpperInvariant())
                {
                    case "PING":
                        // Substring(5) echoes everything after "PING ", so "PING :abc" is answered
                        // with "PONG :abc"; parts.Length > 1 guarantees that the space exists.
                        base.Send("PONG " + (parts.Length > 1 ? text.Substring(5) : string.Empty) + "\r\n");
                        break;
                    case "001":
                        base.Send("JOIN " + IoCfg.ConnectTo + "\r\n");
                        _log.Info("IRC " + IoCfg.Description + ": logged in as " + _nick + ", joining " + IoCfg.ConnectTo);
                        break;
                    case "433":
                        // Each refusal adds one more underscore: "ABC", then "ABC_", then "ABC__".
                        _nick = _nick + "_";
                        base.Send("NICK " + _nick + "\r\n");
                        break;
                    case "PRIVMSG":
                        // Only messages to the configured channel, compared without case, are
                        // kept; private messages to the nick are ignored.
                        if (parts.Length < 3 || !string.Equals(parts[1], IoCfg.ConnectTo, StringComparison.OrdinalIgnoreCase)) break;
                        var body = StripFormatting(parts[2].StartsWith(":", StringComparison.Ordinal) ? parts[2].Substring(1) : parts[2]);
                        if (body.Length > 0) messages.Add(body);
                        break;
                }
            }
            return messages;
        }

        /// <summary>
        /// Removes IRC text formatting: bold, italic, underline, reverse, reset, and colour codes
        /// with their "fg,bg" digits.
        /// </summary>
        private static string StripFormatting(string text)
        {
            var plain = new StringBuilder(text.Length);
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (c == '\x03')
                {
                    var digits = 0;
                    // A colour code takes up to two foreground digits, then a comma and up to two
                    // background digits only if a digit follows the comma; "\x0304,12CQ" yields
                    // "CQ", while "\x034,x" keeps ",x".
                    while (i + 1 < text.Length && char.IsDigit(text[i + 1]) && digits < 2) { i++; digits++; }
                    if (digits > 0 && i + 2 < text.Length && text[i + 1] == ',' && char.IsDigit(text[i + 2]))
                    {
                        i++; digits = 0;
                        while (i + 1 < text.Length && char.IsDigit(text[i + 1]) && digits < 2) { i++; digits++; }
                    }
                    continue;
                }
                if (c == '\x02' || c == '\x0F' || c == '\x16' || c == '\x1D' || c == '\x1F') continue;
                plain.Append(c);
            }
            return plain.ToString();
        }
    }
}
