/*
 * Publishes the lat/lon usage to the requester. It describes the two input forms the set command
 * accepts: two decimal-degree values, which are stored directly, or the six-part degrees, minutes
 * and hemisphere form, which is passed to a converter. The two example lines match the two-item
 * and six-item cases the command switches on.
 */
using System;
namespace ArcEngine.ArcCmds.User.Station
{
    public sealed class SetStationLatLonHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Help Set Station Latlon - Set your latitude and longitude. For high resolution");
            cmd.Tx.Msg.Add("    setting use latitude and longitude in degrees and decimal degrees see EX1.");
            cmd.Tx.Msg.Add("    For lower resolution use the classic setting of DD MM NS DD MM EW see EX2.");
            cmd.Tx.Msg.Add("    SEt Station LAtlon 30.6667 -97.76667  (DDD.DDD   DDD.DDD)");
            cmd.Tx.Msg.Add("    SEt/Station/LAtlon 30 40 N 97 46 W    (DD MM NS DD MM EW)");
            cmd.Tx.Msg.Add("    See also: SHow/Station");
            cmd.Tx.Msg.Add("    (Type HElp/Station for more options)");
            Publish.Publisher output = new Publish.Publisher();
            output.Process(cmd);
        }
    }
}
