/*
 * Sets or clears the requester's buddy list. Three tokens clear it to an empty string. Four or
 * more take the text from the fourth token on, upper-case it, and check each comma-separated entry
 * with the callsign validator; only then is the list stored, the cached user upserted and a
 * confirmation published. Fewer than three tokens, an invalid entry or an exception routes to
 * OnError.
 */
using System;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Station
{
    public sealed class SetStationBuddyList : IArcCmd
    {
        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Set Station BuddyList command: " + cmd.Rx.Msg);
            SetStationBuddyListHelp showHelp = new SetStationBuddyListHelp();
            showHelp.Exec(cmd);
            Publish.Publisher output = new Publish.Publisher();
            output.Process(cmd);
        }

        /// <inheritdoc />
        public void Exec(NodeUserCmd cmd)
        {
            // This one publisher serves both success branches; OnError creates its own.
            Publish.Publisher output = new Publish.Publisher();

            try
            {
                cmd.Tx.DistroType = DistroType.ToRequester;
                if (cmd.Rx.Split.Length == 3)
                {
                    cmd.Requester.Cfg.Station.BuddyList = string.Empty;
                    cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                    cmd.Tx.Msg.Add("Buddy list cleared.");

                    output.Process(cmd);
                }
                else if (cmd.Rx.Split.Length >= 4)
                {
                    // The list is upper-cased before validation and storage, so "n0call" is kept
                    // and echoed as "N0CALL".
                    string list = cmd.Rx.GetMsgEnd(3).ToUpper();

                    if (IsValidBuddyList(list))
                    {
                       cmd.Requester.Cfg.Station.BuddyList = list;
                       cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                       cmd.Tx.Msg.Add("Buddy list set to: " + list);

                        output.Process(cmd);
                    }
                    else
                    {
                        OnError(cmd);
                    }
                }
                else
                {
                    OnError(cmd);
                }
            }
            catch (Exception)
            {
                OnError(cmd);
            }
        }

        /// <summary>
        /// Returns true for an empty string; otherwise splits on commas and returns false at the
        /// first entry the callsign check rejects. Entries are not trimmed here, so for "N0CALL,
        /// N1CALL" the second entry reaches the check as " N1CALL".
        /// </summary>
        private static bool IsValidBuddyList(string list)
        {
            if (list.Length > 0)
            {
                string[] callSigns = list.Split(',');
                foreach (string callSign in callSigns)
                {
                    if (!UtilsCallsign.IsValidCallOrTelnetUserCall(callSign))
                        return false;
                }
            }

            return true;
        }
    }
}
