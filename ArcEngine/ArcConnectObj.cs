/*
 * Plain data shape for one connection: callsign, connect state, continent, country, state,
 * software version, address and id, plus a dictionary of further connections of the same type
 * keyed by Guid, so records can nest.
 */
using System;
using System.Collections.Concurrent;
using ArcInterfaces;
using ArcShared.ArcUtils;

#pragma warning disable SA1649

namespace ArcEngine
{
    public class ArcConnectObj
    {
        public string Call { get; set; }

        public ConnectStateType ConnectState { get; set; }

        public string Cont { get; set; }

        public string Cty { get; set; }

        public string State { get; set; }

        public string SwVersion { get; set; }

        public string IpAddress { get; set; }

        public Guid Id { get; set; }

        public SerializableConcurrentDictionary<Guid, ArcConnectObj> ArcConnects { get; set; }
    }
}
