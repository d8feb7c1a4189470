/*
 * Sends keep-alive traffic on links that have gone quiet. Process scans the node's connection map
 * and passes each connected, non-AGW/BPQ link that has been idle too long to SendKeepAlive.
 * SendKeepAlive picks what to send from the link's I/O category and config type: an empty line in
 * most cases, or the ARC id for server telnet users.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using log4net;
using ArcInterfaces.Io;
using ArcShared;

namespace ArcEngine.ArcObjs 
{
    internal sealed class KeepAlive 
    {
        public static void Process(ObjectManager om) 
        {
            // Read once before the loop so every link is measured against the same instant. For
            // example, a link last sent at 10:00:00 and checked at 10:01:51 is 111 s idle and gets
            // a keep-alive; at 10:01:50 it is exactly 110 s and does not.
            DateTime dts = DateTime.UtcNow;
            foreach (KeyValuePair<Guid, ArcConnect> kvp in om.ThisNode.ArcConnects)
            {
                // A keep-alive goes to every connected link other than AGW/BPQ radio users after
                // more than 110 s without a send.
                if (kvp.Value.ConnectState != ArcInterfaces.ConnectStateType.AgwBpqUser)
                    if (kvp.Value.Io.IsConnected)
                        if (dts.Subtract(kvp.Value.Io.LastSendDts).TotalSeconds > 110)
                            SendKeepAlive(kvp.Value);
            }
        }
        
        private static readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// A category or config type that matches no case below gets no keep-alive.
        /// </summary>
        private static void SendKeepAlive(ArcConnect arcbase)
        {
            switch (arcbase.Io.IoCfg.Category)
            {
                case IoCategoryType.Client:
                    // This is an exact type match, so a subclass of ClientIoCfg is skipped and
                    // nothing is sent.
                    if (arcbase.Io.IoCfg.GetType() == typeof(ClientIoCfg))
                    {
                        switch (((ClientIoCfg)arcbase.Io.IoCfg).Type)
                        {
                            // Arc4 and node client links get an empty line whether or not they are
                            // signed in.
                            case ClientIoType.Arc4Active: arcbase.Send(string.Empty); break;
                            case ClientIoType.Arc4Passive: arcbase.Send(string.Empty); break;
                            case ClientIoType.Ar6Node: arcbase.Send(string.Empty); break;
                            // PCxx links and telnet feeds get keep-alives only once signed in, so a
                            // blank line never answers their login prompt.
                            case ClientIoType.PCxx: if (arcbase.SignedIn) arcbase.Send(string.Empty); break;
                            case ClientIoType.Telnet: if (arcbase.SignedIn) arcbase.Send(string.Empty); break;
                            case ClientIoType.TelnetExtComment: if (arcbase.SignedIn) arcbase.Send(string.Empty); break;
                        }
                    }
                    break;
                case IoCategoryType.Server:
                    // This is an exact type match, as on the client side.
                    if (arcbase.Io.IoCfg.GetType() == typeof(ServerIoCfg))
                    {
                        switch (((ServerIoCfg)arcbase.Io.IoCfg).Type)
                        {
                            case ServerIoType.Telnet:
                                // Telnet users get the prompt (ARC id) built from the connection
                                // call and the parent call, and only after sign-in.
                                if (!arcbase.SignedIn) break;
                                string aid = ArcShared.ArcUtils.UtilsString.GetArcId(arcbase.Call, arcbase.Parent.Call);
                                arcbase.Send(aid);
                                break;
                            // PCxx and ArxNode server links get an empty line even before sign-in.
                            case ServerIoType.PCxx: arcbase.Send(string.Empty); break;
                            case ServerIoType.ArxNode: arcbase.Send(string.Empty); break;
                        }
                    }
                    break;
            }
        }
    }
}
