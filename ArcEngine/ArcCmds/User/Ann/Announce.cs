/*
 * Handles the user commands that set, show and explain announcement options (chat groups, display
 * count, filter, mode, output and wrap) and plays back stored announcements. Most command classes
 * read the tokenised request in cmd.Rx, change the requester's Cfg.Ann settings, save the
 * requester through the user cache UpSert, append reply lines to cmd.Tx.Msg and pass the command
 * to a new Publisher. A malformed command or an exception goes to a per-class OnError, which adds
 * an error line and then runs the matching help class. That help class publishes, so the error and
 * the help text leave in one reply. ShowAnn combines the stored filter with ad-hoc text, queries
 * the announcement cache and formats the last rows returned.
 */
using System;
using System.Text.RegularExpressions;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Ann
{
    //====================
    internal sealed class AnnHelp : IArcCmd
    {
        //--------------------
        public void Exec(NodeUserCmd cmd)
        {
            // The summary goes back to the requester only. Every help class in this file sets this
            // distribution itself before adding lines, so the OnError handlers can rely on it even
            // on paths where they never set it.
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Help Announce:");
            cmd.Tx.Msg.Add("    Announce              - Send a local announcement");
            cmd.Tx.Msg.Add("    Announce Full         - Send announcement to all");
            cmd.Tx.Msg.Add("    SHow Announce         - Display previous announcements");
            cmd.Tx.Msg.Add("    SHow Announce Options - Show the announcement options");
            cmd.Tx.Msg.Add("    SEt Announce Count    - Set the default number of displayed announcements");
            cmd.Tx.Msg.Add("    SEt Announce Default  - Set announcement options to default settings");
            cmd.Tx.Msg.Add("    SEt Announce Filter   - Set the announcement filter");
            cmd.Tx.Msg.Add("    SEt Announce Mode     - Set the announcement mode");
            cmd.Tx.Msg.Add("   SEt Announce Output   - Set the type of output: Off, On");
            cmd.Tx.Msg.Add("   SEt Announce Wrap     - Set the announcement wrap option");
            cmd.Tx.Msg.Add("    TALK callsign message - Send a private PC9X user message");
            cmd.Tx.Msg.Add("    CHAT group message    - Send a PC9X chat-group message");
            cmd.Tx.Msg.Add("    SHow PC9X             - Show PC9X and chat-group status");
            cmd.Tx.Msg.Add("    SEt Announce CHatrooms - Set joined PC9X chat groups");
            cmd.Tx.Msg.Add("    SEt Talk Output OFF|ON - Suppress or include incoming private TALK messages");
            cmd.Tx.Msg.Add("    SHow Talk Output      - Show private TALK output status");
            cmd.Tx.Msg.Add("   Type Help and command for more details.  Example: HELP SHow Announce");

            // Lines gather in cmd.Tx.Msg until Process is called. A new Publisher is built for
            // each reply, and no publisher instance is kept between calls.
            Publish.Publisher pub = new ArcEngine.ArcCmds.Publish.Publisher();
            pub.Process(cmd);
        }
    }

    //====================
    public sealed class SetAnnChatRoomsHelp : IArcCmd
    {
        //--------------------
        public void Exec(NodeUserCmd cmd)
        {
            // Besides direct requests, SetAnnChatRooms.OnError runs this help, so these lines then
            // follow the error line in the same published reply.
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Help Set Announce Chatrooms - Set joined PC9X chat groups. Examples:");
            cmd.Tx.Msg.Add("    SEt Announce Chatrooms SOLAR");
            cmd.Tx.Msg.Add("    SEt Announce Chatrooms SOLAR,MBAND");
            cmd.Tx.Msg.Add("    SEt Announce Chatrooms     - Clear all joined groups");
            cmd.Tx.Msg.Add("    Use CHAT group message to send; SHOW PC9X reports current status.");
            Publish.Publisher pub = new ArcEngine.ArcCmds.Publish.Publisher();
            pub.Process(cmd);
        }
    }

    //====================
    public sealed class SetAnnChatRooms : IArcCmd
    {
        //--------------------
        private static void OnError(NodeUserCmd cmd)
        {
            // cmd.Rx.Msg is echoed so the user sees the exact text that failed. The help call then
            // adds examples and publishes, so this method does not call Process itself; doing so
            // would run the publisher a second time on the same cmd.
            cmd.Tx.Msg.Add("Error processing Set Announce Chatrooms command: " + cmd.Rx.Msg);
            SetAnnChatRoomsHelp setAnnChatroomsHelp = new SetAnnChatRoomsHelp();
            setAnnChatroomsHelp.Exec(cmd);
        }

        //--------------------
        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                // This is set before any branch so the cleared, saved and error replies all share
                // requester-only delivery; the direct Send reply below does not use Tx at all.
                cmd.Tx.DistroType = DistroType.ToRequester;

                // Three tokens means the command words with no group list, which clears every
                // joined group rather than being an error.
                if (cmd.Rx.Split.Length == 3)
                {
                    // An empty string is the stored form of "no joined groups". It carries none of
                    // the comma delimiters that a non-empty list always has.
                    cmd.Requester.Cfg.Ann.ChatRooms = string.Empty;
                    // UpSert pushes the changed requester into the user cache, as every setter in
                    // this file does after it changes Cfg.Ann.
                    cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                    cmd.Tx.Msg.Add("Chat rooms cleared.");
                    Publish.Publisher pub = new ArcEngine.ArcCmds.Publish.Publisher();
                    pub.Process(cmd);
                    return;
                }

                // Only more than three tokens reach this point, because exactly three returned
                // above; fewer than three skip both blocks and end in OnError.
                if (cmd.Rx.Split.Length >= 3)
                {
                    // Leading and trailing commas are added and spaces removed so each group is
                    // stored as ",NAME,", letting a membership test match ",SOLAR," without
                    // hitting partial names. Example: "solar, mband" becomes ",SOLAR,MBAND,".
                    string rooms = ("," + cmd.Rx.GetMsgEnd(3).ToUpper() + ",").Replace(" ", string.Empty);
                    // The length limit counts the added commas. The pattern allows only upper-case
                    // letters, digits, commas and hyphens; anything else is refused and the stored
                    // groups stay unchanged.
                    if (rooms.Length > 256 || !Regex.IsMatch(rooms, @"\A[A-Z0-9,-]+\z"))
                    {
                        // This reply goes straight to the user through Send rather than through Tx
                        // and the publisher.
                        cmd.Requester.Send("Use comma-separated chat group names (maximum 256 characters).");
                        // Returning here skips both UpSert and the Tx publish. Spaces are removed
                        // anywhere before this check, so "SOLAR MBAND" would pass as the single
                        // name ",SOLARMBAND,", while "SOLAR_X" fails on the underscore.
                        return;
                    }
                    // The stored value keeps its outer commas; the reply below strips them only
                    // for display.
                    cmd.Requester.Cfg.Ann.ChatRooms = rooms;
                    cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                    // Trimming the commas shows the list as the user typed it, without the stored
                    // delimiters.
                    cmd.Tx.Msg.Add("Chat rooms set to: " + rooms.Trim(','));
                    Publish.Publisher pub = new ArcEngine.ArcCmds.Publish.Publisher();
                    pub.Process(cmd);
                    return;
                }
                OnError(cmd);
            }
            catch (Exception eX)
            {
                // Any exception in the branches above, including one from the cache save, ends in
                // the same error and help reply as a malformed command.
                OnError(cmd);
            }
        }
    }

    //====================
    public sealed class SetAnnCountHelp : IArcCmd
    {
        //--------------------
        public void Exec(NodeUserCmd cmd)
        {
            // SetAnnCount.OnError runs this help after its error line. It sets the distribution
            // itself because that error path may arrive before Exec has set it.
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Help Set Announce Count - Set number of displayed Announcements. Examples:");
            cmd.Tx.Msg.Add("    SEt Announce Count 20");
            cmd.Tx.Msg.Add("    SEt/Announce/Count 10");
            cmd.Tx.Msg.Add("    See also: SHow/Announce/Options and help at https://arcluster.org");
            cmd.Tx.Msg.Add("    (Type HElp/Announce for more options)");

            Publish.Publisher pub = new ArcEngine.ArcCmds.Publish.Publisher();
            pub.Process(cmd);
        }
    }

    //====================
    public sealed class SetAnnCount : IArcCmd
    {
        //--------------------
        private static void OnError(NodeUserCmd cmd)
        {
            // The original message text is quoted back, and then SetAnnCountHelp adds usage lines
            // and publishes the whole reply.
            cmd.Tx.Msg.Add("Error processing Set Announce Count command: " + cmd.Rx.Msg);
            SetAnnCountHelp setCountHelp = new SetAnnCountHelp();
            setCountHelp.Exec(cmd);
        }   //  End OnError

        //--------------------
        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                // Exactly four tokens are required: the three command words plus one count; extra
                // words fall to the error path.
                if (cmd.Rx.Split.Length == 4)
                {
                    // The distribution is set only once the token count is right; on the error
                    // paths the help class sets it instead.
                    cmd.Tx.DistroType = DistroType.ToRequester;
                    // IsNumeric gates the conversion, so a word such as "ten" goes to OnError and
                    // leaves the stored count unchanged.
                    if (UtilsNumeric.IsNumeric(cmd.Rx.Split[3]))
                    {
                        // A value above the server maximum is clamped to that maximum rather than
                        // rejected. Example: with a maximum of 50, a request for 80 stores 50.
                        if (Convert.ToInt32(cmd.Rx.Split[3]) > cmd.Requester.Om.ArcServerCfg.SpotProcessing.MaxNmbrAnnSpots)
                        {
                            cmd.Requester.Cfg.Ann.NmbrSpots = cmd.Requester.Om.ArcServerCfg.SpotProcessing.MaxNmbrAnnSpots;
                            cmd.Tx.Msg.Add("Announcement count set to the max limit of " + cmd.Requester.Cfg.Ann.NmbrSpots);
                        }
                        else
                        {
                            // A value equal to the maximum takes this branch, because the test
                            // above is a strict greater-than. Example: with a maximum of 50, a
                            // request for 50 stores 50 and is reported without the max-limit
                            // wording.
                            cmd.Requester.Cfg.Ann.NmbrSpots = Convert.ToInt32(cmd.Rx.Split[3]);
                            cmd.Tx.Msg.Add("Announcement count set to " + cmd.Requester.Cfg.Ann.NmbrSpots);
                        }
                        // The save runs for both the clamped and the unclamped branch, after the
                        // matching reply line has been added.
                        cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                        Publish.Publisher pub = new ArcEngine.ArcCmds.Publish.Publisher();
                        pub.Process(cmd);
                    }
                    else
                    {
                        OnError(cmd);
                    }
                }
                else
                {
                    // Three tokens (no count) and five or more (a count plus extra words) both
                    // land here.
                    OnError(cmd);
                }
            }   //  End try
            catch (Exception Ex)
            {
                // Convert.ToInt32 throws when the text passes IsNumeric but does not fit an int,
                // for example a long run of digits. That failure, and any cache failure, produce
                // the same error and help reply.
                OnError(cmd);
            }
        }   //  End Exec
    }   //  End SetAnnCount

    //====================
    public sealed class SetAnnDefaultHelp : IArcCmd
    {
        //--------------------
        public void Exec(NodeUserCmd cmd)
        {
            // The help text only describes the command; it does not run the reset or touch the
            // stored settings.
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Help Set Announce Default - Sets the Announce options to default. Examples:");
            cmd.Tx.Msg.Add("    SEt Announce Default");
            cmd.Tx.Msg.Add("    SEt/Announce/Default");
            cmd.Tx.Msg.Add("    See also: SHow/Announce/Options and help at https://arcluster.org");
            cmd.Tx.Msg.Add("    (Type HElp/Announce for more options)");

            Publish.Publisher pub = new ArcEngine.ArcCmds.Publish.Publisher();
            pub.Process(cmd);
        }
    }

    //====================
    public sealed class SetAnnDefault : IArcCmd
    {
        //--------------------
        public void Exec(NodeUserCmd cmd)
        {
            // The defaults are assigned here and saved to the user cache through UpSert.
            cmd.Tx.DistroType = DistroType.ToRequester;
            // An empty filter is the same cleared state that SET ANNOUNCE FILTER with no argument
            // produces.
            cmd.Requester.Cfg.Ann.Filter = string.Empty;
            cmd.Requester.Cfg.Ann.Mode = ArcShared.ArcCfg.ModeType.Filter;
            cmd.Requester.Cfg.Ann.Output = ArcShared.ArcCfg.OutputType.On;
            // The count default of 20 is fixed here and is not checked against the server maximum
            // that SetAnnCount applies.
            cmd.Requester.Cfg.Ann.NmbrSpots = 20;
            // Only Filter, Mode, Output and NmbrSpots are reset before this save. Wrap and
            // ChatRooms are not assigned, so a reset keeps the user's wrap setting and joined
            // groups.
            cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
            cmd.Tx.Msg.Add("Announce configuration set to factory default settings.");
            // The options display runs on the same cmd, so its lines follow the confirmation
            // message in one reply, which it publishes.
            ShowAnnOptions sAO = new ShowAnnOptions();
            sAO.Exec(cmd);
        }
    }

    //====================
    public sealed class SetAnnFilterHelp : IArcCmd
    {
        //--------------------
        public void Exec(NodeUserCmd cmd)
        {
            // SetAnnFilter.OnError also runs this help, for fewer than three tokens or after an
            // exception.
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Help Set Announce Filter - Sets the Announce filters. Examples:");
            cmd.Tx.Msg.Add("    SEt Announce Filter SpotterCont=NA");
            cmd.Tx.Msg.Add("    SEt/Announce/Filter SpotterCty=K");
            cmd.Tx.Msg.Add("    SEt/Announce/Filter SpotterState=tx");
            cmd.Tx.Msg.Add("    SET ANNOUNCE FILTER NONE (or Not Announce); ALL matches all. Case does not matter.");
            cmd.Tx.Msg.Add("    Extensive filter help at https://arcluster.org");
            cmd.Tx.Msg.Add("    See also: SHow/Announce/Options");

            Publish.Publisher pub = new ArcEngine.ArcCmds.Publish.Publisher();
            pub.Process(cmd);
        }
    }

    //====================
    public sealed class SetAnnFilter : IArcCmd
    {
        //--------------------
        private static void OnError(NodeUserCmd cmd)
        {
            // This runs for fewer than three tokens or after any exception. The help call
            // publishes, so the shared publisher in Exec is not used on this path.
            cmd.Tx.Msg.Add("Error processing Set Announce Filter command: " + cmd.Rx.Msg);
            SetAnnFilterHelp setFilterHelp = new SetAnnFilterHelp();
            setFilterHelp.Exec(cmd);
        }   //  End OnError

        //--------------------
        public void Exec(NodeUserCmd cmd)
        {
            // This is set outside the try, so even an exception thrown before any branch leaves
            // requester-only delivery in place for the error reply.
            cmd.Tx.DistroType = DistroType.ToRequester;
            try
            {
                // One publisher is created up front and shared by every branch that publishes.
                // Each of those branches calls Process exactly once and then returns.
                Publish.Publisher pub = new ArcEngine.ArcCmds.Publish.Publisher();

                // A bare SET ANNOUNCE FILTER clears the filter instead of being treated as an
                // error.
                if (cmd.Rx.Split.Length == 3)
                {
                    cmd.Requester.Cfg.Ann.Filter = string.Empty;
                    cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                    cmd.Tx.Msg.Add("Announce filter cleared.");
                    pub.Process(cmd);
                    return;
                }

                // Only more than three tokens reach here, because the three-token case returned
                // above.
                if (cmd.Rx.Split.Length >= 3)
                {
                    // TryPrepareCommand fills all three outputs. From here on only preparedFilter
                    // is validated, stored and shown; the raw input is not stored.
                    string preparedFilter; string refusalReason; bool correctedOperators;
                    // The raw message end keeps the user's original case and spacing for
                    // preparation. If preparation refuses the text, the stored filter is left
                    // untouched and the reason is reported.
                    if (!ArcEngine.ArcCaches.FilterPreparation.TryPrepareCommand(cmd.Requester.Om.Caches.Ann.DataSet.Tables[0], cmd.Rx.GetRawMsgEnd(3), cmd.Requester.Call, SqlFilterType.Evaluation, out preparedFilter, out refusalReason, out correctedOperators))
                    {
                        // The refusal path publishes at once and returns, so neither IsValidFilter
                        // nor UpSert runs for text that preparation turned down.
                        cmd.Tx.Msg.Add("Announce filter rejected: " + refusalReason);
                        cmd.Tx.Msg.Add("Your previous announce filter is unchanged. Example: SpotterCont=NA.");
                        pub.Process(cmd); return;
                    }
                    // A second check runs against the announcement cache; only a filter that
                    // passes both steps is saved.
                    if (cmd.Requester.Om.Caches.Ann.IsValidFilter(preparedFilter))
                    {
                        // Storing the prepared text means later SHOW ANNOUNCE queries combine
                        // exactly what passed both checks.
                        cmd.Requester.Cfg.Ann.Filter = preparedFilter;
                        cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                        // DisplaySqlFilter only builds the reply text; the string already assigned
                        // to Cfg.Ann.Filter is not altered by it.
                        cmd.Tx.Msg.Add("Announce filter set to: " + UtilsSql.DisplaySqlFilter(preparedFilter));
                        // This notice appears only when preparation rewrote operators, so the user
                        // learns that the saved text differs from what they typed.
                        if (correctedOperators) { cmd.Tx.Msg.Add("Operator spelling corrected and saved (&&/||/==/!= -> AND/OR/=/<>)."); }
                    }
                    else
                    {
                        // On a validation failure the previous filter stays, because neither the
                        // assignment nor UpSert runs. The prepared text is echoed so the user can
                        // see what was tested.
                        cmd.Tx.Msg.Add("Announce filter rejected - did not pass filter validation test. ");
                        cmd.Tx.Msg.Add("   Rejected filter: " + preparedFilter);
                    }
                    // The accepted outcome and the validation-rejected outcome share this single
                    // publish.
                    pub.Process(cmd);
                    return;
                }
                OnError(cmd);
            }   //  End try
            catch (Exception Ex)
            {
                // A failure after Tx lines were added still reaches OnError, and its error and
                // help lines follow those lines in the same reply.
                OnError(cmd);
            }
        }
    }

    //====================
    public sealed class SetAnnModeHelp : IArcCmd
    {
        //--------------------
        public void Exec(NodeUserCmd cmd)
        {
            // SetAnnMode.OnError also runs this help, for an unknown mode word or a wrong token
            // count.
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Help Set Announce Mode - Set the Announce mode to: OPEN, FILTER, DEBUG");
            cmd.Tx.Msg.Add("    SEt Announce Mode OPEN (no filter)");
            cmd.Tx.Msg.Add("    SEt Announce Mode FILTER (activate filter)");
            cmd.Tx.Msg.Add("    SEt/Announce/Mode DEBUG (debug filter)");
            cmd.Tx.Msg.Add("    See also: SHow/Announce/Options and help at https://arcluster.org");
            cmd.Tx.Msg.Add("    (Type HElp/Announce for more options)");

            Publish.Publisher pub = new ArcEngine.ArcCmds.Publish.Publisher();
            pub.Process(cmd);
        }
    }

    //====================
    public sealed class SetAnnMode : IArcCmd
    {
        //--------------------
        private static void OnError(NodeUserCmd cmd)
        {
            // The quoted message lets the user see which mode word was not recognised before the
            // help lists the valid ones.
            cmd.Tx.Msg.Add("Error processing Set Announce Mode command: " + cmd.Rx.Msg);
            SetAnnModeHelp setModeHelp = new SetAnnModeHelp();
            setModeHelp.Exec(cmd);
        }   //  End OnError

        //--------------------
        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                // One publisher is shared by the three valid cases; the default case publishes
                // through the help class instead.
                cmd.Tx.DistroType = DistroType.ToRequester;
                Publish.Publisher pub = new ArcEngine.ArcCmds.Publish.Publisher();

                // Exactly one mode word is accepted; matching ignores case because the word is
                // upper-cased first.
                if (cmd.Rx.Split.Length == 4)
                {
                    // Each recognised word sets Mode, saves, adds one confirmation line and
                    // publishes inside its own case. Example: "set ann mode debug" upper-cases to
                    // DEBUG and stores ModeType.Debug.
                    switch (cmd.Rx.Split[3].ToUpper())
                    {
                        case "OPEN":
                            {
                                cmd.Requester.Cfg.Ann.Mode = ArcShared.ArcCfg.ModeType.Open;
                                cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                                cmd.Tx.Msg.Add("Announce mode set to: OPEN");
                                pub.Process(cmd);
                                break;
                            }
                        case "FILTER":
                            {
                                cmd.Requester.Cfg.Ann.Mode = ArcShared.ArcCfg.ModeType.Filter;
                                cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                                cmd.Tx.Msg.Add("Announce mode set to: FILTER");
                                pub.Process(cmd);
                                break;
                            }
                        case "DEBUG":
                            {
                                cmd.Requester.Cfg.Ann.Mode = ArcShared.ArcCfg.ModeType.Debug;
                                cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                                cmd.Tx.Msg.Add("Announce mode set to: DEBUG");
                                pub.Process(cmd);
                                break;
                            }
                        default:
                            {
                                // An unknown word such as "closed" leaves the stored mode
                                // untouched and sends the error plus the mode help.
                                OnError(cmd);
                                break;
                            }
                    }   //  End switch
                }
                else
                {
                    // Any token count other than four, including a bare SET ANNOUNCE MODE, is an
                    // error rather than a query of the current mode.
                    OnError(cmd);
                }
            }   //  End try
            catch (Exception Ex)
            {
                OnError(cmd);
            }
        }   //  End Exec
    }   //  End SetAnnMode

    //====================
    public sealed class SetAnnWrapHelp : IArcCmd
    {
        //--------------------
        public void Exec(NodeUserCmd cmd)
        {
            // SetAnnWrap.OnError also runs this help, which sets its own distribution because the
            // wrong-count path never sets it.
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("SEt Announce Wrap - Turns the announce wrap on and off. Examples:");
            cmd.Tx.Msg.Add("    SEt Announce Wrap on");
            cmd.Tx.Msg.Add("    SEt/Announce/Wrap off");
            cmd.Tx.Msg.Add("    See also: SHow/Announce/Options and help at https://arcluster.org");
            cmd.Tx.Msg.Add("    (Type HElp/Announce for more options)");

            Publish.Publisher pub = new ArcEngine.ArcCmds.Publish.Publisher();
            pub.Process(cmd);
        }
    }

    //====================
    public sealed class SetAnnWrap : IArcCmd
    {
        //--------------------
        private static void OnError(NodeUserCmd cmd)
        {
            // The failing text is quoted, and then the wrap help publishes the reply.
            cmd.Tx.Msg.Add("Error processing Set Announce Wrap command: " + cmd.Rx.Msg);
            SetAnnWrapHelp setWrapHelp = new SetAnnWrapHelp();
            setWrapHelp.Exec(cmd);
        }   //  End OnError

        //--------------------
        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                // Four tokens are required. With any other count the distribution is not set here,
                // and the help run by OnError sets it.
                if (cmd.Rx.Split.Length == 4)
                {
                    cmd.Tx.DistroType = DistroType.ToRequester;
                    // Both true/false and on/off are accepted, compared in lower case.
                    switch (cmd.Rx.Split[3].ToLower())
                    {
                        case "true":
                        case "on":
                            // Both accepted spellings of each state map to one bool, and each
                            // branch saves before the shared publish after the switch.
                            cmd.Requester.Cfg.Ann.Wrap = true;
                            cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                            cmd.Tx.Msg.Add("Announce wrap set to: on");
                            break;
                        case "false":
                        case "off":
                            cmd.Requester.Cfg.Ann.Wrap = false;
                            cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                            cmd.Tx.Msg.Add("Announce wrap set to: off");
                            break;
                        default:
                            // The help that OnError runs has published already; skip the shared publish below.
                            OnError(cmd);
                            return;
                    }   //  End Switch
                    // Publishing happens once after the switch, unlike Mode and Output, which is
                    // why the default case returns instead of breaking.
                    Publish.Publisher pub = new ArcEngine.ArcCmds.Publish.Publisher();
                    pub.Process(cmd);
                }
                else
                {
                    OnError(cmd);
                }
            }   //  End try
            catch (Exception Ex)
            {
                OnError(cmd);
            }
        }   //  End Exec
    }   //  End SetAnnWrap

    //====================
    public sealed class SetAnnOutputHelp : IArcCmd
    {
        //--------------------
        public void Exec(NodeUserCmd cmd)
        {
            // SetAnnOutput.OnError also runs this help after its error line.
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Help Set Announce Output - Set the Announce output: OFF and ON. Examples:");
            cmd.Tx.Msg.Add("    SEt Announce Output Off");
            cmd.Tx.Msg.Add("    SEt/Announce/Output On");
            cmd.Tx.Msg.Add("    See also: SHow/Announce/Options and help at https://arcluster.org");
            cmd.Tx.Msg.Add("    (Type HElp/Announce for more options)");

            Publish.Publisher pub = new ArcEngine.ArcCmds.Publish.Publisher();
            pub.Process(cmd);
        }
    }

    //====================
    public sealed class SetAnnOutput : IArcCmd
    {
        //--------------------
        private static void OnError(NodeUserCmd cmd)
        {
            // The failing text is quoted, and the output help then lists OFF and ON and publishes.
            cmd.Tx.Msg.Add("Error processing Set Announce Output command: " + cmd.Rx.Msg);
            SetAnnOutputHelp setOutputHelp = new SetAnnOutputHelp();
            setOutputHelp.Exec(cmd);
        }   //  End OnError

        //--------------------
        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                cmd.Tx.DistroType = DistroType.ToRequester;
                Publish.Publisher pub = new ArcEngine.ArcCmds.Publish.Publisher();
                // Exactly one value word after the three command words is accepted; any other
                // count goes to OnError.
                if (cmd.Rx.Split.Length == 4)
                {
                    // Matching uses the upper-cased word, so "off", "Off" and "OFF" all store
                    // OutputType.Off. True/false are not accepted here, unlike the wrap command.
                    switch (cmd.Rx.Split[3].ToUpper())
                    {
                        case "OFF":
                            {
                                cmd.Requester.Cfg.Ann.Output = ArcShared.ArcCfg.OutputType.Off;
                                cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                                cmd.Tx.Msg.Add("Announce output set to: OFF");
                                pub.Process(cmd);
                                break;
                            }
                        case "ON":
                            {
                                cmd.Requester.Cfg.Ann.Output = ArcShared.ArcCfg.OutputType.On;
                                cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                                cmd.Tx.Msg.Add("Announce output set to: ON");
                                pub.Process(cmd);
                                break;
                            }
                        default:
                            {
                                OnError(cmd);
                                break;
                            }
                    }   //  End switch
                }
                else
                {
                    // A bare SET ANNOUNCE OUTPUT reports an error instead of showing the current
                    // output state.
                    OnError(cmd);
                }
            }   //  End try
            catch (Exception Ex)
            {
                OnError(cmd);
            }
        }   //  End Exec
    }   //  End SetAnnOutput

    //====================
    public sealed class ShowAnnHelp : IArcCmd
    {
        //--------------------
        public void Exec(NodeUserCmd cmd)
        {
            // ShowAnn.OnError also runs this help, so after a failed query these examples follow
            // the error line.
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("SHow Ann - Show past announcements. Examples:");
            cmd.Tx.Msg.Add("    SHow Announce");
            cmd.Tx.Msg.Add("    SHow/Announce SpotterCont=NA");
            cmd.Tx.Msg.Add("    SHow Announce SpotterCty=k");
            cmd.Tx.Msg.Add("    SHow Announce msg=*qsl*");
            cmd.Tx.Msg.Add("    SH A spotter=N0CALL");
            cmd.Tx.Msg.Add("    (Type HElp/Announce for more options)");

            Publish.Publisher pub = new ArcEngine.ArcCmds.Publish.Publisher();
            pub.Process(cmd);
        }
    }

    //====================
    public sealed class ShowAnn : IArcCmd
    {
        /// <summary>
        /// The logger is used only in the Exec catch block.
        /// </summary>
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(ArcEngine.ArcCmds.User.Ann.ShowAnn));

        /// <summary>
        /// This chooses the line format in OutputAnnSpots. Playback is the default, and Route is
        /// picked when the arguments contain "#".
        /// </summary>
        private enum DisplayType { Playback, Route };

        //--------------------
        private static void OnError(NodeUserCmd cmd)
        {
            // Like the other OnError handlers, this one does not publish; the help class it
            // calls publishes the reply.
            cmd.Tx.Msg.Add("Error processing SHow Announce command: " + cmd.Rx.Msg);
            ShowAnnHelp showAnnHelp = new ShowAnnHelp();
            showAnnHelp.Exec(cmd);
        }   //  End OnError

        //--------------------
        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                // Defaults are set before parsing: playback format, the user's saved count and an
                // empty ad-hoc filter.
                DisplayType displayType = DisplayType.Playback;
                cmd.Tx.DistroType = DistroType.ToRequester;
                // The stored count is only the default for this call; an override below is never
                // saved back to Cfg.
                int numSpots = cmd.Requester.Cfg.Ann.NmbrSpots;
                string cmdMsgSql = string.Empty;
                // With only the two command words, cmdMsgSql stays empty, and the query later
                // falls back to the stored filter alone.
                if (cmd.Rx.Split.Length >= 3)
                {
                    // Everything after the first two command words is treated as arguments, which
                    // may start with a count and continue with a filter.
                    cmdMsgSql = cmd.Rx.GetMsgEnd(2);
                }
                if (cmdMsgSql.Length > 0)
                {
                    // Only the first space-separated word is tested as a count; a number later in
                    // the text stays part of the filter.
                    string[] cmdMsgStringSplit = cmdMsgSql.Split(' ');
                    if (cmdMsgStringSplit.Length > 0)
                    {
                        // A numeric first word overrides the user's stored count for this request
                        // only. Example: "SH A 5 spotter=N0CALL" shows 5 records filtered on
                        // spotter.
                        if (UtilsNumeric.IsNumeric(cmdMsgStringSplit[0]))
                        {
                            numSpots = Convert.ToInt32(cmdMsgStringSplit[0]);
                            // The number is cut from the front by its own length and leading
                            // spaces are dropped. Example: "12 msg=*qsl*" becomes "msg=*qsl*", and
                            // a lone "12" becomes empty.
                            cmdMsgSql = cmdMsgSql.Substring(cmdMsgStringSplit[0].Length).TrimStart();
                        }
                    }
                }
                // A "#" anywhere in the arguments selects the route view; every "#" is then
                // stripped before the text is used as a filter.
                if (cmdMsgSql.IndexOf("#") > -1)
                {
                    displayType = DisplayType.Route;
                    // Example: "#spotter=N0CALL" selects Route and leaves "spotter=N0CALL". A lone
                    // "#" leaves empty text before formatting.
                    cmdMsgSql = cmdMsgSql.Replace("#", string.Empty);
                }
                // The user's ad-hoc text is formatted by the cache before it is combined with the
                // stored filter.
                cmdMsgSql = cmd.Requester.Om.Caches.Ann.FormatSqlFilter(cmdMsgSql);
                // numSpots is passed both to the cache query and to the row-trimming step inside
                // OutputAnnSpots.
                OutputAnnSpots(cmd, cmdMsgSql, numSpots, displayType);

                Publish.Publisher pub = new ArcEngine.ArcCmds.Publish.Publisher();
                // This runs after all rows, or the no-records line, have been added. The catch
                // path skips it and relies on the help class to publish.
                pub.Process(cmd);
            }   //  End try
            catch (Exception Ex)
            {
                // The arguments are left out of the log on purpose; only the caller's call sign is
                // recorded.
                Log.Error("SHOW/ANN failed: call=" + (cmd == null ? "(unknown)" : cmd.RequesterCallForLog) + "; arguments omitted.", Ex);
                // The reply to the user still quotes the full message through OnError, even though
                // the log leaves the arguments out.
                OnError(cmd);
            }
        }   //  End Exec

        //--------------------
        private static void OutputAnnSpots(NodeUserCmd cmd, string cmdMsgSql, int nmbrSpots, DisplayType displayType)
        {
            // sqlCmd is assigned on every branch below. The branches are tried in order: the "-"
            // bypass, both filters, ad-hoc text only, then the stored filter only.
            string sqlCmd;
            int startPos = 0;
            // A lone "-" turns into an empty expression, which bypasses the stored filter and
            // queries everything.
            if (cmdMsgSql == "-")
            {
                // The test is made on the text after FormatSqlFilter, so it fires only when that
                // formatted text is exactly "-".
                sqlCmd = cmdMsgSql.Replace("-", string.Empty).Trim();
            }
            else if (cmd.Requester.Cfg.Ann.Filter.Length > 0 && cmdMsgSql.Length > 0)
            {
                // When both filters are present they are ANDed with parentheses, so an OR inside
                // either one cannot widen the other.
                sqlCmd = "( " + cmd.Requester.Cfg.Ann.Filter + " ) AND ( " + cmdMsgSql + " )";
            }
            else if (cmdMsgSql.Length > 0)
            {
                // Only the ad-hoc text applies here, because the stored filter is empty.
                sqlCmd = cmdMsgSql;
            }
            else
            {
                // With no ad-hoc text the stored filter is used alone. If it is empty too, sqlCmd
                // is empty, the same result as the "-" case.
                sqlCmd = cmd.Requester.Cfg.Ann.Filter;
            }
            // The cache is asked for nmbrSpots rows using the chosen expression. A null table and
            // an empty table both produce the same single no-records line.
            System.Data.DataTable dataTable = cmd.Requester.Om.Caches.Ann.GetDataTable(sqlCmd, nmbrSpots);
            if (dataTable == null || dataTable.Rows.Count == 0)
            {
                // Exec still publishes this line after the return, since publishing happens in
                // Exec.
                cmd.Tx.Msg.Add("(no ann records found)");
                return;
            }
            // If more rows come back than were asked for, only the last nmbrSpots rows are shown.
            // Example: 30 rows with a count of 20 start at index 10.
            if (dataTable.Rows.Count > nmbrSpots)
            {
                startPos = dataTable.Rows.Count - nmbrSpots;
            }
            // Rows are emitted in table order from startPos, each as one Tx line in the chosen
            // format.
            for (int idx = startPos; idx < dataTable.Rows.Count; idx++)
            {
                switch (displayType)
                {
                    case DisplayType.Playback:
                        cmd.Tx.Msg.Add(GetAnnSpot(dataTable.Rows[idx]));
                        break;
                    case DisplayType.Route:
                        cmd.Tx.Msg.Add(GetRouteFormat(dataTable.Rows[idx]));
                        break;
                }
            }
        }

        //--------------------
        private static string GetAnnSpot(System.Data.DataRow row)
        {
            // The invariant culture keeps month abbreviations the same on every host locale.
            return ((DateTime)row["Dts"]).ToString("dd-MMM HHmmZ", System.Globalization.CultureInfo.InvariantCulture) + "  de " + row["Spotter"] + ": " + row["Msg"] + " ";
        }   //  End GetAnnSpot

        //--------------------
        private static string GetRouteFormat(System.Data.DataRow row)
        {
            // Each "." in Route becomes "<", so "A.B.C" shows as "A<B<C". Unlike playback, the
            // date includes the year and the message text is left out. A Dts value that is not a
            // DateTime makes the cast throw, and Exec's catch turns that into the error reply.
            return ((DateTime)row["Dts"]).ToString("dd-MMM-yyyy HHmmZ", System.Globalization.CultureInfo.InvariantCulture) + " de " + row["Spotter"] +
                   " Route: " + row["Route"].ToString().Replace(".", "<");
        }   //  End GetRouteFormat
    }   //  End ShowAnn

    //====================
    public sealed class ShowAnnOptionsHelp : IArcCmd
    {
        //--------------------
        public void Exec(NodeUserCmd cmd)
        {
            // This help describes the options display that SetAnnDefault also runs after a reset.
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Help Show Announce Options - Shows the announce cfg options. Examples:");
            cmd.Tx.Msg.Add("    SHow Announce Options");
            cmd.Tx.Msg.Add("    SHow/Announce/Options");
            cmd.Tx.Msg.Add("    SHOW ANNOUNCE COUNT/FILTER/MODE/OUTPUT are aliases of this display.");
            cmd.Tx.Msg.Add("    (Type HElp/Announce for more options)");

            Publish.Publisher pub = new ArcEngine.ArcCmds.Publish.Publisher();
            pub.Process(cmd);
        }
    }
}
