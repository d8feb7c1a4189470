/*
 * Adds the talk help lines to cmd.Tx, marks them for the requester, and publishes them. Two
 * generic accessors return data only when their two key arguments XOR to a fixed value; otherwise
 * they return null or false.
 */
using System;
using System.Data.SqlServerCe;
using ArcEngine.ArcCaches;
using ArcEngine.ArcCmds.Publish;
using ArcEngine.ArcCmds.User.Operating.Mail;
using ArcEngine.ArcCmds.User.Station;
using ArcEngine.ArcCmds.User.Wwv;
using ArcEngine.ArcObjs;
using ArcEngine.ArcServerConfig.Caches;
using ArcInterfaces.Enums;
using ArcShared.ArcCfg;
using ArcShared.ArcUtils;
using log4net;
using ArcEngine.ArcCmds.User.Dx;
using ArcEngine.ArcCmds.User.Network;
using ArcEngine.ArcCmds.User.Ann;
namespace ArcEngine.ArcCmds.User.Talk
{
    public sealed class TalkHelp : IArcCmd
    {
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        internal struct TalkMsg
        {
            internal string Text;
            internal string Call;
            internal DxCmdMsgExt MsgExt;
            internal DistroType Distro;
            internal MsgType Type;
        }

        public void Exec(NodeUserCmd cmd)
        {
            // The distribution type must be set before Publisher.Process runs so the lines are
            // routed back to the issuing user.
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add(SetTalkCount.Ⴗ(8, null, 1267023023, typeof(SetStationName)));
            cmd.Tx.Msg.Add(ShowSkimCtyHelp.Ⴍ(1216134528, 3, 'N'));
            cmd.Tx.Msg.Add(ReplyMailHelp.Ⴄ(24, null, 1057163089, 6));
            var c = new Publisher();
            c.Process(cmd);
        }

        [System.Security.SecuritySafeCritical]
        internal static AnnCfg GetAnnCfg<T>(T user, short key1, short key2) where T : ArcUserCfg
        {
            // For example, key1 = 5 and key2 = 44 give 41, so user.Ann is returned, or null if it
            // is not an AnnCfg.
            if ((key1 ^ key2) != 41)
            {
                return null;
            }
            object cfg = user.Ann;
            return cfg as AnnCfg;
        }

        [System.Security.SecuritySafeCritical]
        internal static bool IsInCallbook<T>(T spot, short key1, char key2) where T : ArcInterfaces.Spots.DxSpot
        {
            if ((key2 ^ key1) != 5)
            {
                return false;
            }
            return spot.InCb;
        }
    }
}
