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
            DateTime dts = DateTime.UtcNow;
            foreach (KeyValuePair<Guid, ArcConnect> kvp in (ConcurrentDictionary<Guid,ArcConnect>)om.ThisNode.ArcConnects)
            {
                // A keep-alive goes to every connected, non-held link after more than 110 s
                // without a send.
                if (kvp.Value.ConnectState != ArcInterfaces.ConnectStateType.HELD)
                    if (kvp.Value.Io.IsConnected)
                        if (dts.Subtract(kvp.Value.Io.LastSendDts).TotalSeconds > 110)
                            SendKeepAlive(kvp.Value);
            }
        }
        
        private static readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private static void SendKeepAlive(ArcConnect arcbase)
        {
            switch (arcbase.Io.IoCfg.Category)
            {
                case IoCategoryType.CLIENT:
                    if (arcbase.Io.IoCfg.GetType() == typeof(ClientIoCfg))
                    {
                        switch (((ClientIoCfg)arcbase.Io.IoCfg).Type)
                        {
                            case ClientIoType.CLUSTER: arcbase.Send(string.Empty); break;
                            case ClientIoType.EQP: arcbase.Send(string.Empty); break;
                            case ClientIoType.PACKET: arcbase.Send(string.Empty); break;
                            // Rover and TCP clients get keep-alives only once signed in.
                            case ClientIoType.PACKET_ROVER: if (arcbase.SignedIn) arcbase.Send(string.Empty); break;
                            case ClientIoType.TCP: if (arcbase.SignedIn) arcbase.Send(string.Empty); break;
                            case ClientIoType.TCP_ROVER: if (arcbase.SignedIn) arcbase.Send(string.Empty); break;
                        }
                    }
                    break;
                case IoCategoryType.SERVER:
                    if (arcbase.Io.IoCfg.GetType() == typeof(ServerIoCfg))
                    {
                        switch (((ServerIoCfg)arcbase.Io.IoCfg).Type)
                        {
                            case ServerIoType.ARC:
                                // ARC server links send an ARC id built from the connection call
                                // and the parent call, and only after sign-in.
                                if (!arcbase.SignedIn) break;
                                string aid = ArcShared.ArcUtils.UtilsString.GetArcId(arcbase.Call, arcbase.Parent.Call);
                                arcbase.Send(aid);
                                break;
                            case ServerIoType.TELNET: arcbase.Send(string.Empty); break;
                            case ServerIoType.WEB: arcbase.Send(string.Empty); break;
                        }
                    }
                    break;
            }
        }
    }
}
