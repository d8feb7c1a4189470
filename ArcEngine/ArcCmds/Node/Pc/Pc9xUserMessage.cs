/*
 * Serves the user commands for PC9X messaging. Pc9xUserMessageHelp prints fixed help text.
 * Pc9xUserMessage chooses its action from the message prefix. "SH" prints the Pc9x status lines.
 * Anything else splits its arguments into a target and a text and passes them to
 * Pc9x.SendUserMessage, with a flag marking chat-group messages.
 */
using System;
using ArcEngine.ArcCmds.Node;
using log4net;

namespace ArcEngine.ArcCmds.Node.Pc
{
    /// <summary>
    /// HELP TALK / HELP CHAT embedded help.
    /// </summary>
    public sealed class Pc9xUserMessageHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Requester.Send("Help Talk/Chat - Send or review PC9X user messages:");
            cmd.Requester.Send("    TALK callsign message - Send a private message to a routed user.");
            cmd.Requester.Send("    CHAT group message    - Send a message to a joined chat group.");
            cmd.Requester.Send("    SHOW PC9X             - Show PC9X status and configured chat groups.");
            cmd.Requester.Send("    SET ANNOUNCE CHATROOMS group1,group2 - Set joined chat groups.");
            cmd.Requester.Send("    SET TALK OUTPUT OFF|ON - Suppress or include incoming private messages.");
            cmd.Requester.Send("    SHOW TALK OUTPUT      - Show private-message output status.");
            cmd.Requester.Send("    Delivery depends on current PC9X topology and remote-node support.");
        }
    }

    /// <summary>
    /// Handles TALK/CHAT user-issued PC9X messaging commands.
    /// </summary>
    public sealed class Pc9xUserMessage : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            // Any message beginning with "SH", in any case, is treated as the status request. When
            // Pc9x is null, the user gets no output.
            if (cmd.Rx.Msg.StartsWith("SH", StringComparison.OrdinalIgnoreCase))
            {
                if (cmd.Requester.Om.Pc9x != null)
                {
                    foreach (string line in cmd.Requester.Om.Pc9x.Status())
                        cmd.Requester.Send(line);
                }
                return;
            }

            string arguments = cmd.Rx.GetRawMsgEnd(1);
            // The target ends at the first space. For example, "ABC1 hello there" gives target
            // "ABC1" and text "hello there".
            int split = arguments.IndexOf(' ');
            // split is -1 when there is no space and 0 when the arguments begin with one. Both
            // cases print the usage line.
            if (split <= 0 || cmd.Requester.Om.Pc9x == null)
            {
                cmd.Requester.Send("Usage: TALK callsign message, or CHAT group message.");
                return;
            }

            // Only a "CH" prefix selects a chat group; every other command is sent as a private
            // message.
            bool chat = cmd.Rx.Msg.StartsWith("CH", StringComparison.OrdinalIgnoreCase);
            // With talk output off, the user is only warned. The private message is still sent
            // below.
            if (!chat && cmd.Requester.Cfg?.Talk != null
                && cmd.Requester.Cfg.Talk.Output == ArcShared.ArcCfg.OutputType.Off)
            {
                cmd.Requester.Send("Talk output is OFF; replies to this message will not be displayed.");
            }

            // The text is trimmed but the target is passed as split, so the target never contains
            // a space.
            cmd.Requester.Om.Pc9x.SendUserMessage(
                cmd,
                arguments.Substring(0, split),
                arguments.Substring(split + 1).Trim(),
                chat);
        }
    }
}
