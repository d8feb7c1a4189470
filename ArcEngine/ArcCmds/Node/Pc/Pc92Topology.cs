/*
 * Keeps a per-origin view of a cluster network built from PC92 frames that arrive over peer
 * sessions. Connect and Disconnect manage sessions with generation tokens. Apply checks each frame
 * in turn (session token, loop, clock skew, replay, ownership, capacity) and then rebuilds the
 * sending origin's edge, admission and direct-user tables. The query methods derive routes, node
 * lists, snapshots, identities and login lookups from that stored state. Three caches depend on
 * shared counters: viewVersion marks visible changes, routeVersion invalidates the route snapshot
 * and node list, and the per-peer reachability cache is cleared whenever node topology or paths
 * change. Callers must pass UTC times and the token that Connect returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ArcEngine.ArcCmds.Node.Pc
{
    internal sealed class Pc92Topology
    {
        /// <summary>
        /// MaxEdgesPerOrigin caps each origin's tables and the local user list. MaxTotalEdges caps
        /// the sums across all origins and the reachability cache cost. TimeToleranceSeconds is the
        /// accepted gap between a frame id and the clock, the replay retention window, and the step
        /// that directClockAdjustment must be a multiple of.
        /// </summary>
        internal const int MaxEdgesPerOrigin = 8192, MaxTotalEdges = 65536, TimeToleranceSeconds = 900;
        /// <summary>
        /// Maps each connected peer to the token Connect issued for it. Apply and Disconnect ignore
        /// calls whose token no longer matches, so late work from a replaced session has no effect.
        /// </summary>
        private readonly Dictionary<string,long> sessions=new Dictionary<string,long>(StringComparer.Ordinal);
        private readonly Dictionary<string,OriginState> origins=new Dictionary<string,OriginState>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the last accepted resolved id, in seconds, for each origin. Frames at or below it
        /// are reported as Duplicate or Stale. Entries outlive removed origins until Expire drops
        /// them.
        /// </summary>
        private readonly Dictionary<string,decimal> replay=new Dictionary<string,decimal>(StringComparer.Ordinal);
        /// <summary>
        /// Holds, per peer, the node set and origin states that Reachable found.
        /// cachedNodeReferences sums their costs so the cache stays within MaxTotalEdges.
        /// </summary>
        private readonly Dictionary<string,NodeReachability> nodeReachabilityCache=new Dictionary<string,NodeReachability>(StringComparer.Ordinal);
        private int cachedNodeReferences;
        private readonly HashSet<string> localUsers=new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// generation only increases, and Connect increments it in a checked context, so overflow
        /// throws rather than reusing a token.
        /// </summary>
        private readonly string local; private readonly int capacity; private readonly TimeSpan expiry; private long generation;
        /// <summary>
        /// Set to viewVersion when an accepted A or D frame changed only user edges on an already
        /// known path; it stays -1 until that happens.
        /// </summary>
        internal long UserEditVersion{get;private set;}=-1;
        private long viewVersion;
        private long routeVersion;
        /// <summary>
        /// Starting at -1 guarantees that the first RouteSnapshot call builds the routes instead of
        /// returning the null cachedRoutes.
        /// </summary>
        private long cachedRouteVersion=-1;
        private Dictionary<string,string[]> cachedRoutes;
        private string[] cachedNodes;
        private long cachedNodeVersion=-1;
        /// <summary>
        /// Set when a C or D frame changed an origin's structure; the next Expire then runs
        /// PruneUnreachable.
        /// </summary>
        private bool needsPrune;
        /// <summary>
        /// Rejects a local call that fails Pc92Frame.IsCall, a zero or negative origin capacity, or
        /// a non-positive lease. capacity also limits the number of sessions and replay entries.
        /// </summary>
        internal Pc92Topology(string localCall,int maxOrigins,TimeSpan staleAfter)
        {if(!Pc92Frame.IsCall(localCall)||maxOrigins<1||staleAfter<=TimeSpan.Zero)throw new ArgumentException("Invalid topology configuration");local=localCall;capacity=maxOrigins;expiry=staleAfter;}
        internal int OriginCount{get{return origins.Count;}}
        /// <summary>
        /// Returns Unknown unless the origin has sent its own full configuration, is
        /// network-scoped, has at least one path and its lease is younger than expiry. Otherwise it
        /// compares base calls with numeric suffixes removed, so CALL-2 counts as Present when the
        /// origin lists CALL or is CALL itself.
        /// </summary>
        internal SenderMembership SenderStatus(string origin,string call,DateTime utcNow)
        {
            OriginState state;
            if(!origins.TryGetValue(origin,out state)||!state.OwnConfigurationKnown||state.LocalOnly||state.Paths.Count==0||utcNow-state.Refreshed>=expiry)return SenderMembership.Unknown;
            string callsign=SpotterBase(call);return state.DirectUserBases.Contains(callsign)||callsign==SpotterBase(origin)?SenderMembership.Present:SenderMembership.Missing;
        }
        internal string SenderEvidence(string origin,string call,DateTime utcNow)
        {
            // Builds a diagnostic string for SenderStatus. Ages are clamped to zero, so a
            // timestamp later than utcNow reports 0 instead of a negative number.
            OriginState state;SenderMembership status=SenderStatus(origin,call,utcNow);
            if(!origins.TryGetValue(origin,out state))return "status="+status+"; origin not announced";
            return "status="+status+"; own-config="+(state.OwnConfigurationKnown?state.OwnConfigurationUtc.ToString("yyyy-MM-ddTHH:mm:ssZ",CultureInfo.InvariantCulture):"unknown")+
                "; own-config-age-seconds="+(state.OwnConfigurationKnown?Math.Max(0,(int)(utcNow-state.OwnConfigurationUtc).TotalSeconds).ToString(CultureInfo.InvariantCulture):"unknown")+
                "; advertised-users="+state.DirectUsers.Count.ToString()+"; keepalive-users="+(state.KeepaliveUsers.HasValue?state.KeepaliveUsers.Value.ToString(CultureInfo.InvariantCulture):"unknown")+
                "; keepalive-age-seconds="+(state.KeepaliveUsers.HasValue?Math.Max(0,(int)(utcNow-state.KeepaliveUsersUtc).TotalSeconds).ToString(CultureInfo.InvariantCulture):"unknown")+
                "; paths="+state.Paths.Count.ToString()+"; lease-age-seconds="+Math.Max(0,(int)(utcNow-state.Refreshed).TotalSeconds).ToString()+
                "; scope="+(state.LocalOnly?"local-only":"network")+"; caller="+SpotterBase(call);
        }
        /// <summary>
        /// Trims and uppercases the call, then removes a trailing hyphen and digits when the hyphen
        /// is not the first character. All() is true for an empty suffix, so CALL- also becomes
        /// CALL.
        /// </summary>
        private static string SpotterBase(string call){string value=(call??"").Trim().ToUpperInvariant();int hyphen=value.LastIndexOf('-');return hyphen>0&&value.Substring(hyphen+1).All(char.IsDigit)?value.Substring(0,hyphen):value;}
        /// <summary>
        /// Returns the slot recorded for a user edge parent^call^U in this origin's edges. When
        /// parent is the origin itself, it falls back to the direct-user table. An unknown origin
        /// yields null.
        /// </summary>
        internal string UserIdentity(string origin,string parent,string call)
        {
            OriginState state;string identity;
            if(!origins.TryGetValue(origin,out state))return null;
            Relationship relationship;
            if(state.Edges.TryGetValue(parent+"^"+call+"^U",out relationship))return relationship.Slot;
            return parent==origin&&state.DirectUsers.TryGetValue(call,out identity)?identity:null;
        }
        /// <summary>
        /// Normalizes a login call so numeric suffixes compare by value: CALL-07 becomes CALL-7,
        /// and CALL-0 or CALL-00 becomes CALL. A suffix with non-digits, or one too long for an int
        /// (caught by the overflow guard before multiplying), is left unchanged, as is a trailing
        /// hyphen.
        /// </summary>
        private static string LoginCallKey(string reported)
        {
            if(reported==null)return null;
            string value=reported.Trim().ToUpperInvariant(),suffix=null;int hyphen=value.LastIndexOf('-'),number=0;
            if(hyphen>0&&hyphen<value.Length-1){
                bool digits=true;
                for(int i=hyphen+1;i<value.Length;i++){int digit=value[i]-'0';if(digit<0||digit>9||number>(int.MaxValue-digit)/10){digits=false;break;}number=number*10+digit;}
                if(digits)
                {
                    suffix=(number==0?"":"-"+number.ToString(CultureInfo.InvariantCulture));
                    // Rewrites only when the canonical suffix differs from the text. For CALL-07
                    // the hyphen sits at index 4 and the length is 7, so 7-4=3 is not the length
                    // of "-7" (2), and the value becomes CALL-7.
                    if(value.Length-hyphen!=suffix.Length||!value.EndsWith(suffix,StringComparison.Ordinal))value=value.Substring(0,hyphen)+suffix;
                }
            }
            return value;
        }
        private static bool LoginCallMatches(string reported,string call)
        {return LoginCallKey(reported)==LoginCallKey(call);}
        /// <summary>
        /// Treats child as a known node when it exactly matches the local call, the frame origin, a
        /// session peer or an announced origin. When normalizing child changed it (case, spacing,
        /// leading zeros, -0), it also matches by login key against those calls, against every
        /// origin's admission nodes, and against node members of this same frame.
        /// </summary>
        private bool KnownNodeIdentity(string child,Pc92Frame frame)
        {
            string childKey=LoginCallKey(child);
            if(child==local||child==frame.Origin||sessions.ContainsKey(child)||origins.ContainsKey(child))return true;
            bool suffixed=childKey!=child;
            if(suffixed&&(childKey==LoginCallKey(local)||childKey==LoginCallKey(frame.Origin)))return true;
            foreach(KeyValuePair<string,OriginState> peer in origins)
                if((suffixed&&childKey==LoginCallKey(peer.Key))||peer.Value.AdmissionNodes.Contains(childKey))return true;
            if(suffixed)
                foreach(string path in sessions.Keys)
                    if(childKey==LoginCallKey(path))return true;
            foreach(string member in frame.Payload)
                if(member.Length>0&&(member[0]-'0'&4)!=0){string call=Call(member);if(child==call||(suffixed&&childKey==LoginCallKey(call)))return true;}
            return false;
        }
        /// <summary>
        /// Apply skips a user slot whose call matches a known node, so no user edge is stored under
        /// a node's call. D frames are exempt, so removals still go through.
        /// </summary>
        private bool ShadowsKnownNode(string child,bool node,Pc92Frame frame)
        {return frame.Operation!='D'&&!node&&KnownNodeIdentity(child,frame);}
        /// <summary>
        /// Collects parent nodes whose admission edges list the normalized user. Only origins with
        /// a live lease and at least one path that still has a session count. The local node is
        /// removed and the result is sorted ordinally.
        /// </summary>
        internal string[] LoginUserNodes(string call,DateTime now)
        {
            call=LoginCallKey(call);
            HashSet<string> nodes=new HashSet<string>(StringComparer.Ordinal);
            foreach(KeyValuePair<string,OriginState> origin in origins)
            {
                OriginState state=origin.Value;
                HashSet<string> qualifiers;
                if(now-state.Refreshed<expiry&&state.Paths.Any(sessions.ContainsKey)&&state.AdmissionUsers.TryGetValue(call,out qualifiers))nodes.UnionWith(qualifiers);
            }
            nodes.Remove(LoginCallKey(local));
            return nodes.OrderBy(c=>c,StringComparer.Ordinal).ToArray();
        }
        /// <summary>
        /// True for the local call or, by login key, for any fresh, session-backed origin or a node
        /// listed in such an origin's admission data.
        /// </summary>
        internal bool LoginNodeKnown(string call,DateTime now)
        {
            call=LoginCallKey(call);
            return LoginCallMatches(local,call)||origins.Any(o=>now-o.Value.Refreshed<expiry&&o.Value.Paths.Any(sessions.ContainsKey)&&
                (LoginCallMatches(o.Key,call)||o.Value.AdmissionNodes.Contains(call)));
        }
        /// <summary>
        /// A result counts only when peer has a session, is an origin itself, and lists itself
        /// among its own paths; otherwise the Incomplete status is returned. Past expiry only
        /// RefreshedUtc is filled. It is Complete only with a full own configuration and network
        /// scope.
        /// </summary>
        internal PeerUserView PeerUsers(string peer,DateTime now,bool includeUsers)
        {
            var result=new PeerUserView{PeerCallsign=peer,Status="Incomplete PC9X topology"};
            OriginState state;if(!sessions.ContainsKey(peer)||!origins.TryGetValue(peer,out state)||!state.Paths.Contains(peer))return result;
            result.RefreshedUtc=state.Refreshed;
            if(now-state.Refreshed>=expiry){result.Status="Stale PC9X topology";return result;}
            result.Complete=state.OwnConfigurationKnown&&!state.LocalOnly;
            result.Status=result.Complete?"Complete reported PC9X topology":"Partial reported PC9X topology";
            result.UserCount=state.DirectUsers.Count;
            if(includeUsers)result.Users=state.DirectUsers.OrderBy(p=>p.Key,StringComparer.Ordinal).Select(p=>new ReportedPeerUser{Callsign=p.Key,ReportedIdentity=p.Value}).ToArray();
            return result;
        }
        /// <summary>
        /// Starts from the supplied direct nodes, keeping the first entry per callsign, and adds
        /// local-to-direct links. It then walks fresh, session-backed origins in ordinal order and
        /// adds their node edges. The fixed caps of 300 nodes and 1000 links set Truncated instead
        /// of growing further.
        /// </summary>
        internal NetworkTopologySnapshot NetworkSnapshot(DateTime now,NetworkTopologyNode[] direct)
        {
            const int maxNodes=300,maxLinks=1000;
            var nodes=direct.GroupBy(n=>n.Callsign).ToDictionary(g=>g.Key,g=>g.First(),StringComparer.Ordinal);
            var links=new Dictionary<string,NetworkTopologyLink>(StringComparer.Ordinal);bool truncated=false;
            Action<string,string,string,bool> addLink=(a,b,origin,isDirect)=>{
                // The key orders the two endpoints ordinally, so A-B and B-A reports merge into
                // one undirected link.
                if(a==b)return;string key=String.CompareOrdinal(a,b)<0?a+"^"+b:b+"^"+a;NetworkTopologyLink link;
                // A direct report marks the link Direct and replaces ReportedBy with its reporter.
                // Other reporters are appended to the comma list once each.
                if(links.TryGetValue(key,out link)){if(isDirect){link.Direct=true;link.ReportedBy=origin;return;} if(!link.ReportedBy.Split(',').Contains(origin))link.ReportedBy+="," + origin;return;}
                if(links.Count>=maxLinks){truncated=true;return;} links[key]=new NetworkTopologyLink{Source=a,Target=b,Direct=isDirect,ReportedBy=origin};};
            foreach(NetworkTopologyNode node in direct.Where(n=>n.Direct&&!n.Local))addLink(local,node.Callsign,local,true);
            // Only the local direct links exist at this point. InitiatedBy is set only when every
            // direct entry for the target names the same initiator; conflicting or absent data
            // leaves it null.
            foreach(NetworkTopologyLink link in links.Values.Where(e=>e.Direct))
            {
                string[] initiators=direct.Where(n=>n.Direct&&n.Callsign==link.Target).Select(n=>n.DirectInitiator)
                    .Distinct(StringComparer.Ordinal).ToArray();
                link.InitiatedBy=initiators.Length==1?initiators[0]:null;
            }
            // This local copy holds only live origins and hides the field, so addNode uses
            // this.origins explicitly to see every stored origin.
            var origins=this.origins.Where(o=>now-o.Value.Refreshed<expiry&&o.Value.Paths.Any(sessions.ContainsKey)).OrderBy(o=>o.Key,StringComparer.Ordinal).ToArray();
            // An existing node, including a direct one, is left untouched. A new node gets a
            // software label only when its own origin state holds a keepalive identity for itself.
            Action<string> addNode=call=>{
                if(nodes.ContainsKey(call))return;if(nodes.Count>=maxNodes){truncated=true;return;}string identity=Identity(call);OriginState state;
                bool keepalive=this.origins.TryGetValue(call,out state)&&state.KeepaliveIdentities.ContainsKey(call);
                nodes[call]=new NetworkTopologyNode{Callsign=call,Status="Reported node; own configuration unavailable",Identity=identity,
                Software=keepalive?ReportedSoftware(identity):null};
            };
            foreach(KeyValuePair<string,OriginState> advertiser in origins)
            {
                addNode(advertiser.Key);
                // Sorting keeps truncation stable. A link is added only if both endpoints made it
                // into nodes, because one of them may have been dropped at the cap.
                foreach(var edge in advertiser.Value.Edges.Values.Where(e=>e.Node).OrderBy(e=>e.Parent,StringComparer.Ordinal).ThenBy(e=>e.Child,StringComparer.Ordinal))
                {addNode(edge.Parent);addNode(edge.Child);if(nodes.ContainsKey(edge.Parent)&&nodes.ContainsKey(edge.Child))addLink(edge.Parent,edge.Child,advertiser.Key,false);}
            }
            // A second pass enriches advertiser nodes that are not Local, so user counts and
            // status come from the advertiser's own state.
            foreach(KeyValuePair<string,OriginState> advertiser in origins)
                if(nodes.TryGetValue(advertiser.Key,out NetworkTopologyNode node)&&!node.Local)
                {
                    node.RefreshedUtc=advertiser.Value.Refreshed;node.Identity=Identity(advertiser.Key);
                    string reportedSoftware=ReportedSoftware(node.Identity);
                    bool alwaysAnnounced=advertiser.Value.KeepaliveIdentities.ContainsKey(advertiser.Key);
                    // Reported software fills an empty label. It replaces an existing one only
                    // when the advertiser announced itself by keepalive and the identity is in the
                    // recognized set.
                    if(reportedSoftware!=null&&(String.IsNullOrEmpty(node.Software)||(alwaysAnnounced&&AuthoritativeDisplayIdentity(node.Identity))))
                        node.Software=reportedSoftware;
                    bool userList=advertiser.Value.OwnConfigurationKnown;
                    bool keepalive=advertiser.Value.KeepaliveUsers.HasValue&&now-advertiser.Value.KeepaliveUsersUtc<expiry;
                    // A full own configuration gives the exact member count. Otherwise a keepalive
                    // total younger than expiry is used, and otherwise the count is null. Source
                    // and timestamp follow the same choice.
                    node.UserCount=userList?advertiser.Value.DirectUsers.Count:keepalive?advertiser.Value.KeepaliveUsers:(int?)null;
                    node.UserCountSource=userList?"Reported user membership":keepalive?"Reported keepalive total; user list incomplete":null;
                    node.UserCountUtc=userList?advertiser.Value.Refreshed:keepalive?advertiser.Value.KeepaliveUsersUtc:(DateTime?)null;
                    node.Status=advertiser.Value.OwnConfigurationKnown&&!advertiser.Value.LocalOnly?"PC9X reported configuration":"Partial PC9X configuration";
                }
            // Nodes that appear in no link get a status note, since their placement in the graph
            // is unknown.
            var linked=new HashSet<string>(links.Values.SelectMany(e=>new[]{e.Source,e.Target}),StringComparer.Ordinal);
            foreach(NetworkTopologyNode node in nodes.Values.Where(n=>!n.Local&&!linked.Contains(n.Callsign)))
                node.Status+="; no link information received";
            return new NetworkTopologySnapshot{
                CapturedUtc=now,Nodes=nodes.Values.OrderBy(n=>n.Callsign).ToArray(),Links=links.OrderBy(p=>p.Key).Select(p=>p.Value).ToArray(),Truncated=truncated
            };
        }
        internal int ReplayCount{get{return replay.Count;}}
        internal long ViewVersion{get{return viewVersion;}}
        /// <summary>
        /// Reads the colon-separated identity, whose second field selects the label. Three fixed
        /// values map to fixed product labels. Other values must pass PcxxVersionIdentity.IsArc,
        /// else the result is null.
        /// </summary>
        internal static string ReportedSoftware(string identity)
        {
            if(String.IsNullOrEmpty(identity))return null;string[] parts=identity.Split(':');
            if(parts.Length<2)return null;
            if(parts[1]=="5455"||parts[1]=="5457")return ReportedProduct("DXSpider "+(parts[1]=="5455"?"1.55":"1.57"),parts);
            if(parts[1]=="3397")return ReportedProduct("CC-Cluster 3.397",parts);
            if(!PcxxVersionIdentity.IsArc(parts[1]))return null;
            Version version;uint build;
            // For the current identity the third field must be a plain unsigned integer; for
            // example 123 yields the 6.6 label with .123 appended.
            if(parts[1]==PcxxVersionIdentity.Current)
                return parts.Length>2&&uint.TryParse(parts[2],System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out build)?"AR-Cluster 6.6."+build.ToString(System.Globalization.CultureInfo.InvariantCulture)+" (PC92K reported)":"AR-Cluster 6.6 (PC92K reported)";
            // Other accepted identities try the third field as a Version, then as a build number,
            // and finally fall back to a version-unknown label.
            if(parts.Length>2&&Version.TryParse(parts[2],out version))return "AR-Cluster "+version+" (PC92K reported)";
            return parts.Length>2&&uint.TryParse(parts[2],System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out build)?
                "AR-Cluster build "+build.ToString(System.Globalization.CultureInfo.InvariantCulture)+" (PC92K reported; version unknown)":"AR-Cluster (PC92K reported; version unknown)";
        }
        /// <summary>
        /// Appends the build only when the third field parses as a non-negative decimal. The raw
        /// text is appended, not the parsed value, so 1.50 stays 1.50.
        /// </summary>
        private static string ReportedProduct(string product,string[] parts)
        {decimal build;return parts.Length>2&&decimal.TryParse(parts[2],NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out build)&&build>=0?product+" build "+parts[2]+" (PC92K reported)":product+" (PC92K reported)";}
        /// <summary>
        /// True only for the current identity and the three fixed values that ReportedSoftware
        /// names directly. Other identities cannot overwrite an existing software label in
        /// NetworkSnapshot.
        /// </summary>
        private static bool AuthoritativeDisplayIdentity(string identity)
        {string[] p=String.IsNullOrEmpty(identity)?null:identity.Split(':');return p!=null&&p.Length>1&&(p[1]==PcxxVersionIdentity.Current||p[1]=="5455"||p[1]=="5457"||p[1]=="3397");}
        /// <summary>
        /// Returns previous when the incoming first field is shorter than two characters. If
        /// previous has a different first field past its first character, its metadata is
        /// discarded. Example: previous A123:55:9 and incoming B123:0 share 123, so build 55 and
        /// station 9 carry over, giving B123:55:9.
        /// </summary>
        private static string MergeKeepaliveIdentity(string previous,string incoming)
        {
            string[] next=(incoming??string.Empty).Split(':');if(next.Length==0||next[0].Length<2)return previous;
            string[] old=(previous??string.Empty).Split(':');
            if(old.Length!=0&&old[0].Length>=2&&old[0].Substring(1)!=next[0].Substring(1))old=new string[0];
            // Each of build and station is taken from the incoming identity if it is a positive
            // number, else from the kept previous one. When station is present but build is not,
            // ":0" is written to keep the field positions.
            string build=PositiveMetadata(next,1)?next[1]:PositiveMetadata(old,1)?old[1]:null;
            string station=PositiveMetadata(next,2)?next[2]:PositiveMetadata(old,2)?old[2]:null;
            if(build==null&&station==null)return previous;
            return next[0]+(build==null?":0":":"+build)+(station==null?string.Empty:":"+station);
        }
        private static bool PositiveMetadata(string[] parts,int index)
        {decimal value;return parts!=null&&parts.Length>index&&decimal.TryParse(parts[index],NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out value)&&value>0;}
        /// <summary>
        /// A keepalive identity takes precedence over one learned from configuration frames.
        /// </summary>
        private static string EffectiveIdentity(OriginState state,string call)
        {string identity;return state.KeepaliveIdentities.TryGetValue(call,out identity)?identity:state.Identities.TryGetValue(call,out identity)?identity:null;}
        /// <summary>
        /// Looks first at the call's own origin state. Otherwise it scans origins in ordinal order
        /// and returns the first effective identity, or the slot of the first edge naming the call
        /// as child.
        /// </summary>
        internal string Identity(string call)
        {
            OriginState state;string identity;
            if(origins.TryGetValue(call,out state) && (identity=EffectiveIdentity(state,call))!=null)return identity;
            foreach(KeyValuePair<string,OriginState> entry in origins.OrderBy(o=>o.Key,StringComparer.Ordinal))
            {
                if((identity=EffectiveIdentity(entry.Value,call))!=null)return identity;
                Relationship edge=entry.Value.Edges.Values.FirstOrDefault(e=>e.Child==call);
                if(edge!=null)return edge.Slot;
            }
            return null;
        }
        /// <summary>
        /// Fills the result in three passes of rising precedence. Configuration identities and edge
        /// slots come first, with the first origin in ordinal order winning. Keepalive identities
        /// then overwrite, again with the first origin winning. Last, each origin's own effective
        /// identity for itself overwrites everything.
        /// </summary>
        internal Dictionary<string,string> IdentitySnapshot()
        {
            var result=new Dictionary<string,string>(StringComparer.Ordinal);
            foreach(KeyValuePair<string,OriginState> advertiser in origins.OrderBy(o=>o.Key,StringComparer.Ordinal))
            {
                foreach(KeyValuePair<string,string> node in advertiser.Value.Identities)if(!result.ContainsKey(node.Key))result[node.Key]=node.Value;
                foreach(Relationship edge in advertiser.Value.Edges.Values)if(!result.ContainsKey(edge.Child))result[edge.Child]=edge.Slot;
            }
            var usedKeepalive=new HashSet<string>(StringComparer.Ordinal);
            foreach(KeyValuePair<string,OriginState> advertiser in origins.OrderBy(o=>o.Key,StringComparer.Ordinal))
                foreach(KeyValuePair<string,string> node in advertiser.Value.KeepaliveIdentities)
                    if(usedKeepalive.Add(node.Key))result[node.Key]=node.Value;
            foreach(KeyValuePair<string,OriginState> advertiser in origins)
            {
                string identity=EffectiveIdentity(advertiser.Value,advertiser.Key);
                if(identity!=null)result[advertiser.Key]=identity;
            }
            return result;
        }
        /// <summary>
        /// Rows are origin, parent, child and N or U. Only rows whose parent and child are both
        /// route-reachable are kept, and publishableOnly drops local-only origins.
        /// </summary>
        internal string[][] Relationships(bool publishableOnly=false,Dictionary<string,string[]> routes=null)
        {
            var reachable=new HashSet<string>((routes??RouteSnapshot()).Keys,StringComparer.Ordinal);
            return origins.Where(o=>!publishableOnly||!o.Value.LocalOnly)
                .SelectMany(o=>o.Value.Edges.Values.Select(e=>new[]{o.Key,e.Parent,e.Child,e.Node?"N":"U"}))
                .Where(e=>reachable.Contains(e[1])&&reachable.Contains(e[2])).ToArray();
        }
        /// <summary>
        /// Produces both row sets in one pass over the edges; a publishable row is the same array
        /// instance as its copy in all.
        /// </summary>
        internal void ProjectionRelationships(Dictionary<string,string[]> routes,out string[][] all,out string[][] publishable)
        {
            var reachable=new HashSet<string>(routes.Keys,StringComparer.Ordinal);
            var agg=new List<string[]>();var pub=new List<string[]>();
            foreach(KeyValuePair<string,OriginState> origin in origins)
                foreach(Relationship edge in origin.Value.Edges.Values)
                    if(reachable.Contains(edge.Parent)&&reachable.Contains(edge.Child))
                    {
                        string[] row=new[]{origin.Key,edge.Parent,edge.Child,edge.Node?"N":"U"};
                        agg.Add(row);if(!origin.Value.LocalOnly)pub.Add(row);
                    }
            all=agg.ToArray();publishable=pub.ToArray();
        }
        /// <summary>
        /// Lists advertisers plus node children of their edges, filtered to route-reachable calls.
        /// The result is cached only for the full list and only when routes is the current cached
        /// snapshot; cachedNodeVersion ties it to routeVersion.
        /// </summary>
        internal string[] Nodes(bool publishableOnly=false,Dictionary<string,string[]> routes=null)
        {
            if(routes==null)routes=RouteSnapshot();
            bool reusable=!publishableOnly&&cachedRouteVersion==routeVersion&&ReferenceEquals(routes,cachedRoutes);
            if(reusable&&cachedNodeVersion==routeVersion)return cachedNodes;
            var reachable=new HashSet<string>(routes.Keys,StringComparer.Ordinal);
            KeyValuePair<string,OriginState>[] advertisers=origins.Where(o=>!publishableOnly||!o.Value.LocalOnly).ToArray();
            var result=advertisers.Select(o=>o.Key).Concat(advertisers.SelectMany(o=>o.Value.Edges.Values.Where(e=>e.Node).Select(e=>e.Child)))
                .Distinct(StringComparer.Ordinal).Where(reachable.Contains).ToArray();
            if(reusable)
            {
                cachedNodes=result;cachedNodeVersion=routeVersion;
            }
            return result;
        }
        /// <summary>
        /// Maps each reachable call to the peers that reach it, walking peers in ordinal order. A
        /// cached peer reuses its node set plus the user children of those nodes; an uncached peer
        /// calls Reachable, which also fills the cache.
        /// </summary>
        internal Dictionary<string,string[]> RouteSnapshot()
        {
            if(cachedRouteVersion==routeVersion)return cachedRoutes;
            var routes=new Dictionary<string,List<string>>(StringComparer.Ordinal);
            foreach(string peer in sessions.Keys.OrderBy(s=>s,StringComparer.Ordinal))
            {
                NodeReachability reach;
                if(!nodeReachabilityCache.TryGetValue(peer,out reach))
                {
                    foreach(string call in Reachable(peer))
                    {
                        List<string> via;if(!routes.TryGetValue(call,out via))routes[call]=via=new List<string>();via.Add(peer);
                    }
                    continue;
                }
                foreach(string node in reach.Nodes)AddRoute(routes,node,peer);
                foreach(OriginState state in reach.Origins)
                    foreach(KeyValuePair<string,List<Relationship>> parent in state.EdgesByParent)
                        if(reach.Nodes.Contains(parent.Key))
                            foreach(Relationship edge in parent.Value)
                                if(!edge.Node)AddRoute(routes,edge.Child,peer);
            }
            // A call that has its own session routes only through itself, whatever other peers
            // report.
            cachedRoutes=routes.ToDictionary(kv=>kv.Key,kv=>sessions.ContainsKey(kv.Key)?new[]{kv.Key}:kv.Value.ToArray(),StringComparer.Ordinal);
            cachedRouteVersion=routeVersion;
            return cachedRoutes;
        }
        /// <summary>
        /// Checking only the last entry is enough to avoid duplicates, because all additions for
        /// one peer happen before the next peer starts.
        /// </summary>
        private static void AddRoute(Dictionary<string,List<string>> routes,string call,string peer)
        {
            List<string> via;if(!routes.TryGetValue(call,out via))routes[call]=via=new List<string>();
            if(via.Count==0||via[via.Count-1]!=peer)via.Add(peer);
        }
        /// <summary>
        /// Session capacity is checked only for new peers, so a peer may reconnect at capacity. The
        /// old session is torn down first, removing its paths and possibly pruning origins, and
        /// then a fresh token is issued.
        /// </summary>
        internal long Connect(string peer)
        {
            if(!Pc92Frame.IsCall(peer)||peer==local)throw new ArgumentException("Invalid peer");
            if(!sessions.ContainsKey(peer)&&sessions.Count>=capacity)throw new InvalidOperationException("Peer capacity");
            long previous;if(sessions.TryGetValue(peer,out previous))Disconnect(peer,previous);
            long token=checked(++generation);sessions[peer]=token;ClearNodeReachability();viewVersion++;routeVersion++;return token;
        }
        internal void Disconnect(string peer,long token)
        {
            // A stale token is ignored, so a replaced session cannot remove its successor.
            long current;if(!sessions.TryGetValue(peer,out current)||current!=token)return;
            sessions.Remove(peer);foreach(OriginState state in origins.Values)state.Paths.Remove(peer);
            // Removing the peer from every origin's paths can leave origins unreachable, so
            // pruning follows.
            ClearNodeReachability();viewVersion++;routeVersion++;PruneUnreachable();
        }
        /// <summary>
        /// Accepts at most MaxEdgesPerOrigin valid calls. An unchanged set, compared with SetEquals
        /// regardless of order or duplicates, returns without bumping viewVersion.
        /// </summary>
        internal void SetLocalUsers(IEnumerable<string> calls)
        {
            string[] users=calls.ToArray();
            if(users.Length>MaxEdgesPerOrigin||users.Any(c=>!Pc92Frame.IsCall(c)))throw new ArgumentException("Invalid local users");
            if(localUsers.SetEquals(users))return;
            localUsers.Clear();foreach(string call in users)localUsers.Add(call);
            viewVersion++;
        }
        /// <summary>
        /// Returns at the first failed check. K frames only update keepalive data. C, A and D
        /// frames rebuild the edge, admission and direct tables into copies and commit only after
        /// every capacity check passes, so a Capacity result leaves the stored state unchanged.
        /// </summary>
        internal Pc92Disposition Apply(Pc92Frame frame,string peer,long token,DateTime utcNow,int directClockAdjustment=0)
        {
            RequireUtc(utcNow);
            OriginState state=null;long current;
            if(!sessions.TryGetValue(peer,out current)||current!=token)return Pc92Disposition.Session;
            if(frame.Origin==local)return Pc92Disposition.Loop;
            // An adjustment is allowed only when the frame comes straight from the peer it names,
            // is at most 43200 seconds in size and is a multiple of 900; for example 1800 passes
            // and 1000 returns Ownership.
            if(directClockAdjustment!=0&&(frame.Origin!=peer||Math.Abs((long)directClockAdjustment)>43200||directClockAdjustment%TimeToleranceSeconds!=0))return Pc92Disposition.Ownership;
            // Frame ids are seconds within a day. ResolveId picks the day nearest the clock
            // shifted by the adjustment, and the adjustment is added back. Example: at 00:05 (300
            // s) an id of 86100 first resolves 85800 s ahead, is moved back a day to 600 s before
            // now, and passes the 900 s tolerance.
            decimal id=ResolveId(frame.Id,utcNow.AddSeconds(-directClockAdjustment))+directClockAdjustment,now=Seconds(utcNow);
            if(Math.Abs(id-now)>=TimeToleranceSeconds)return Pc92Disposition.ClockSkew;
            // The signature covers origin, wire id, operation and payload, so only an identical
            // frame counts as a duplicate.
            string signature=frame.Origin+"^"+frame.WireId+"^"+frame.Operation+"^"+String.Join("^",frame.Payload);
            origins.TryGetValue(frame.Origin,out state);
            decimal last;
            // An identical repeat arriving from another peer adds that peer as a path for C, K and
            // A frames and is reported as Duplicate. Any other id at or below the last one is
            // Stale, including when the origin was removed but its replay entry remains.
            if(replay.TryGetValue(frame.Origin,out last)&&id<=last)
            {
                if(state!=null&&state.LastId==id&&state.Signature==signature)
                {
                    if(frame.Operation=='C'||frame.Operation=='K'||frame.Operation=='A')
                        if(state.Paths.Add(peer)){ClearNodeReachability();viewVersion++;routeVersion++;}
                    return Pc92Disposition.Duplicate;
                }
                return Pc92Disposition.Stale;
            }
            if(frame.Operation=='D'&&state==null)return Pc92Disposition.UnknownDelete;
            if(state==null&&origins.Count>=capacity)return Pc92Disposition.Capacity;
            if(!replay.ContainsKey(frame.Origin)&&replay.Count>=capacity)return Pc92Disposition.Capacity;
            // The parent defaults to the origin and is replaced when the frame names a parent
            // slot.
            string parent=frame.Origin;bool edgeOperation=frame.Operation=='C'||frame.Operation=='A'||frame.Operation=='D';
            if(edgeOperation||frame.Operation=='K')
            {
                string raw=frame.ParentIdentity;
                // A named parent must carry the node bit. A parent other than the origin must
                // already be a node child in this origin's own edges, so an origin can only extend
                // its own tree.
                if(raw!=null){parent=Call(raw);if((raw[0]-'0'&4)==0)return Pc92Disposition.Ownership;if(parent!=frame.Origin&&(state==null||state.Edges.Values.All(e=>!e.Node||e.Child!=parent)))return Pc92Disposition.Ownership;}
                // An origin may not attach edges under the local node, a local user, or a
                // different session peer.
                if(parent==local||localUsers.Contains(parent)||(sessions.ContainsKey(parent)&&parent!=peer))return Pc92Disposition.Ownership;
            }
            // Other operations only advance the replay id and change no topology.
            if(!edgeOperation&&frame.Operation!='K'){replay[frame.Origin]=id;return Pc92Disposition.Accepted;}
            if(frame.Operation=='K')
            {
                bool newPath=state==null||!state.Paths.Contains(peer);
                // The view changes when the path is new, when the scope flips between local-only
                // and network, or when an explicit parent identity differs from the stored one.
                bool keepaliveChange=newPath||state.LocalOnly!=(directClockAdjustment!=0)||(frame.Payload[0].Length>0&&!frame.ImplicitOriginParent&&(!state.Identities.TryGetValue(parent,out string stateIdentity)||stateIdentity!=frame.Payload[0]));
                // Int32.Parse throws on non-integer text, so this relies on the frame carrying a
                // count in the third payload field. Only the origin's own keepalive sets the user
                // total.
                if(state==null)state=new OriginState();if(parent==frame.Origin){state.KeepaliveUsers=Int32.Parse(frame.Payload[2],CultureInfo.InvariantCulture);state.KeepaliveUsersUtc=utcNow;}state.LocalOnly=directClockAdjustment!=0;
                if(frame.Payload[0].Length>0&&!frame.ImplicitOriginParent)
                {
                    state.Identities[parent]=frame.Payload[0];
                    state.KeepaliveIdentities.TryGetValue(parent,out string previous);
                    string merged=MergeKeepaliveIdentity(previous,frame.Payload[0]);
                    if(merged!=null)state.KeepaliveIdentities[parent]=merged;
                }
                // Identities of calls that are no longer node children of this origin are dropped,
                // and dropping them counts as a visible change.
                foreach(string child in state.Identities.Keys.Where(c=>c!=frame.Origin&&state.Edges.Values.All(e=>!e.Node||e.Child!=c)).ToArray()){state.Identities.Remove(child);state.KeepaliveIdentities.Remove(child);keepaliveChange=true;}
                // A keepalive refreshes the lease and records the peer as a path.
                state.LastId=id;state.Signature=signature;state.Refreshed=utcNow;state.Paths.Add(peer);origins[frame.Origin]=state;replay[frame.Origin]=id;
                if(keepaliveChange)viewVersion++;
                if(newPath){ClearNodeReachability();routeVersion++;}
                return Pc92Disposition.Accepted;
            }
            // Edges are edited on a copy, so an early Capacity return leaves the stored edges
            // unchanged.
            Dictionary<string,Relationship> next=state==null?new Dictionary<string,Relationship>(StringComparer.Ordinal):new Dictionary<string,Relationship>(state.Edges,StringComparer.Ordinal);
            bool nodeChange=false;
            // A C frame replaces everything listed under this parent. nodeChange notes when a
            // removed edge was a node edge.
            if(frame.Operation=='C')
                foreach(string key in next.Where(kv=>kv.Value.Parent==parent).Select(kv=>kv.Key).ToArray()){nodeChange|=next[key].Node;next.Remove(key);}
            if(edgeOperation)
            {
                for(int i=frame.FirstMemberIndex;i<frame.Payload.Count;i++)
                {
                    string slot=frame.Payload[i];string child=Call(slot);bool node=(slot[0]-'0'&4)!=0;
                    // Skips the local node, local users, the parent itself and user slots that
                    // shadow known nodes.
                    if(child==local||localUsers.Contains(child)||child==parent||ShadowsKnownNode(child,node,frame))continue;nodeChange|=node;
                    string key=parent+"^"+child+"^"+(node?"N":"U");
                    if(frame.Operation=='D')next.Remove(key);
                    else next[key]=new Relationship{Parent=parent,Child=child,Node=node,Slot=slot};
                }
            }
            // After C or D, only edges reachable from the origin along node edges survive,
            // computed by repeating until a fixed point. Example: O→A and A→B as nodes keep A and
            // B owned, while X→Y is dropped because X is not reachable.
            if(frame.Operation=='C'||frame.Operation=='D')
            {
                var owned=new HashSet<string>(StringComparer.Ordinal){frame.Origin};bool grew;
                do{grew=false;foreach(Relationship edge in next.Values)
                    if(edge.Node&&owned.Contains(edge.Parent))grew|=owned.Add(edge.Child);
                }while(grew);
                foreach(string key in next.Where(kv=>!owned.Contains(kv.Value.Parent)).Select(kv=>kv.Key).ToArray()){nodeChange|=next[key].Node;next.Remove(key);}
            }
            // The total check counts other origins' edges plus the new count, replacing this
            // origin's current count.
            if(next.Count>MaxEdgesPerOrigin||origins.Values.Sum(o=>o.Edges.Count)-(state==null?0:state.Edges.Count)+next.Count>MaxTotalEdges)return Pc92Disposition.Capacity;
            // Admission edges repeat the edge rules but do not skip local users, so login lookups
            // still see them.
            Dictionary<string,Relationship> admission=state==null?new Dictionary<string,Relationship>(StringComparer.Ordinal):new Dictionary<string,Relationship>(state.AdmissionEdges,StringComparer.Ordinal);
            if(frame.Operation=='C')foreach(string key in admission.Where(e=>e.Value.Parent==parent).Select(e=>e.Key).ToArray())admission.Remove(key);
            for(int i=frame.FirstMemberIndex;i<frame.Payload.Count;i++)
            {
                string slot=frame.Payload[i];string child=Call(slot);bool node=(slot[0]-'0'&4)!=0;
                if(child==local||child==parent||ShadowsKnownNode(child,node,frame))continue;
                string key=parent+"^"+child+"^"+(node?"N":"U");
                if(frame.Operation=='D')admission.Remove(key);else admission[key]=new Relationship{Parent=parent,Child=child,Node=node,Slot=slot};
            }
            if(frame.Operation=='C'||frame.Operation=='D')
            {
                var owned=new HashSet<string>(StringComparer.Ordinal){frame.Origin};bool grew;
                do{grew=false;foreach(Relationship edge in admission.Values)
                    if(edge.Node&&owned.Contains(edge.Parent))grew|=owned.Add(edge.Child);
                }while(grew);
                foreach(string key in admission.Where(e=>!owned.Contains(e.Value.Parent)).Select(e=>e.Key).ToArray())admission.Remove(key);
            }
            if(admission.Count>MaxEdgesPerOrigin||origins.Values.Sum(o=>o.AdmissionEdges.Count)-(state==null?0:state.AdmissionEdges.Count)+admission.Count>MaxTotalEdges)return Pc92Disposition.Capacity;
            // Direct users change only when the frame's parent is the origin itself; a C frame
            // replaces the whole list.
            Dictionary<string,string> direct=state==null?new Dictionary<string,string>(StringComparer.Ordinal):new Dictionary<string,string>(state.DirectUsers,StringComparer.Ordinal);
            if(edgeOperation&&parent==frame.Origin)
            {
                if(frame.Operation=='C')direct.Clear();
                for(int i=frame.FirstMemberIndex;i<frame.Payload.Count;i++)
                {
                    string slot=frame.Payload[i];string child=Call(slot);
                    if((slot[0]-'0'&4)!=0||child==local||child==parent||ShadowsKnownNode(child,false,frame))continue;
                    if(frame.Operation=='D')direct.Remove(child);else direct[child]=slot;
                }
            }
            if(direct.Count>MaxEdgesPerOrigin||origins.Values.Sum(o=>o.DirectUsers.Count)-(state==null?0:state.DirectUsers.Count)+direct.Count>MaxTotalEdges)return Pc92Disposition.Capacity;
            // structureChanged compares parent, child and node flag only; a slot-only change is
            // detected separately below.
            bool structureChanged=state==null||state.Edges.Count!=next.Count||next.Any(kv=>{Relationship old;return !state.Edges.TryGetValue(kv.Key,out old)||old.Parent!=kv.Value.Parent||old.Child!=kv.Value.Child||old.Node!=kv.Value.Node;});
            bool pathsChanged=structureChanged||!state.Paths.Contains(peer);
            // Node reachability is reset for a new origin, a new path, or a real change in node
            // edges, which NodeEdgesChanged confirms.
            bool nodeTopologyChanged=state==null||!state.Paths.Contains(peer)||(structureChanged&&nodeChange&&NodeEdgesChanged(state.Edges,next));
            bool userEdit=state!=null&&(frame.Operation=='A'||frame.Operation=='D')&&structureChanged&&!nodeChange&&state.Paths.Contains(peer)&&
                state.LocalOnly==(directClockAdjustment!=0)&&(frame.ParentIdentity==null||(state.Identities.ContainsKey(parent)&&state.Identities[parent]==frame.ParentIdentity));
            // State is non-null whenever this reaches the indexer, because a null state makes
            // structureChanged true. With the structure unchanged the keys match, so comparing
            // slots is safe.
            bool visibleChange=pathsChanged||state.LocalOnly!=(directClockAdjustment!=0)||next.Any(kv=>state.Edges[kv.Key].Slot!=kv.Value.Slot);
            // Old identities are copied only when later needed, to detect a change that is
            // otherwise invisible.
            Dictionary<string,string> oldIdentities=visibleChange?null:new Dictionary<string,string>(state.Identities,StringComparer.Ordinal);
            // Compares only the admission keys, so the derived user and node indexes are rebuilt
            // only when membership changes.
            bool qualifierChanged=state==null||state.AdmissionEdges.Count!=admission.Count||admission.Keys.Any(k=>!state.AdmissionEdges.ContainsKey(k));
            // The commit starts here; every failure return lies above this point.
            if(state==null)state=new OriginState();state.LocalOnly=directClockAdjustment!=0;
            if(frame.ParentIdentity!=null)state.Identities[parent]=frame.ParentIdentity;
            foreach(string child in state.Identities.Keys.Where(c=>c!=frame.Origin&&next.Values.All(e=>!e.Node||e.Child!=c)).ToArray())
                state.Identities.Remove(child);
            foreach(string child in state.KeepaliveIdentities.Keys.Where(c=>c!=frame.Origin&&next.Values.All(e=>!e.Node||e.Child!=c)).ToArray())
                state.KeepaliveIdentities.Remove(child);
            // Edges is readonly, so it is refilled in place and the OriginState instance stays the
            // same.
            state.Edges.Clear();foreach(KeyValuePair<string,Relationship> edge in next)state.Edges.Add(edge.Key,edge.Value);
            // The parent index is rebuilt only when the structure changed, because slot-only edits
            // leave grouping intact.
            if(structureChanged)state.EdgesByParent=next.Values.GroupBy(e=>e.Parent,StringComparer.Ordinal).ToDictionary(g=>g.Key,g=>g.ToList(),StringComparer.Ordinal);
            state.AdmissionEdges=admission;
            // Admission indexes use login keys, so LoginUserNodes and LoginNodeKnown match suffix
            // variants.
            if(qualifierChanged)
            {
                var users=new Dictionary<string,HashSet<string>>(StringComparer.Ordinal);
                var nodes=new HashSet<string>(StringComparer.Ordinal);
                foreach(Relationship edge in admission.Values)
                {
                    string parentKey=LoginCallKey(edge.Parent),childKey=LoginCallKey(edge.Child);
                    nodes.Add(parentKey);
                    if(edge.Node)nodes.Add(childKey);
                    else
                    {
                        HashSet<string> qualifiers;
                        if(!users.TryGetValue(childKey,out qualifiers))users[childKey]=qualifiers=new HashSet<string>(StringComparer.Ordinal);
                        qualifiers.Add(parentKey);
                    }
                }
                state.AdmissionUsers=users;state.AdmissionNodes=nodes;
            }
            state.DirectUsers=direct;state.DirectUserBases=new HashSet<string>(direct.Keys.Select(SpotterBase),StringComparer.Ordinal);
            // Only a C frame whose parent is the origin marks its own configuration as known.
            if(frame.Operation=='C'&&parent==frame.Origin){state.OwnConfigurationKnown=true;state.OwnConfigurationUtc=utcNow;}
            state.LastId=id;state.Signature=signature;
            // A and D frames do not extend the lease; only C, K or the first frame for the origin
            // set it.
            if(state.Refreshed==default(DateTime)||frame.Operation=='C'||frame.Operation=='K')state.Refreshed=utcNow;
            state.Paths.Add(peer);
            origins[frame.Origin]=state;replay[frame.Origin]=id;
            // Removed subtrees may orphan other origins; the next Expire prunes them.
            if(structureChanged&&(frame.Operation=='C'||frame.Operation=='D'))needsPrune=true;
            if(!visibleChange)
            {
                // No other visible change occurred, so an identity addition, removal or value
                // change is checked to decide whether the view moved.
                if(oldIdentities.Count!=state.Identities.Count||oldIdentities.Any(kv=>!state.Identities.ContainsKey(kv.Key)||state.Identities[kv.Key]!=kv.Value))visibleChange=true;
            }
            if(visibleChange)viewVersion++;
            // UserEditVersion follows viewVersion only for pure user edits, as worked out in
            // userEdit above.
            if(visibleChange&&userEdit)UserEditVersion=viewVersion;
            if(nodeTopologyChanged)ClearNodeReachability();
            if(pathsChanged)routeVersion++;
            return Pc92Disposition.Accepted;
        }
        /// <summary>
        /// Removes origins whose lease is at least expiry old and then prunes origins that can no
        /// longer be reached.
        /// </summary>
        internal void Expire(DateTime utcNow)
        {
            RequireUtc(utcNow);bool removed=false;
            foreach(string key in origins.Where(kv=>utcNow-kv.Value.Refreshed>=expiry).Select(kv=>kv.Key).ToArray())
                {origins.Remove(key);ClearNodeReachability();viewVersion++;routeVersion++;removed=true;}
            // Any new frame must lie within the tolerance of now, so its id exceeds a replay entry
            // at or below this cutoff; such entries can no longer reject anything.
            decimal cutoff=Seconds(utcNow)-TimeToleranceSeconds;
            foreach(string key in replay.Where(kv=>kv.Value<=cutoff).Select(kv=>kv.Key).ToArray())replay.Remove(key);
            if(removed||needsPrune)PruneUnreachable();
        }
        /// <summary>
        /// Unlike RouteSnapshot, this computes reachability per peer on each call.
        /// </summary>
        internal string[] RoutesTo(string call)
        {
            if(call==local||localUsers.Contains(call))return new string[0];
            if(sessions.ContainsKey(call))return new[]{call};
            return sessions.Keys.Where(peer=>Reachable(peer).Contains(call)).OrderBy(s=>s,StringComparer.Ordinal).ToArray();
        }
        internal bool IsReachable(string call){return call==local||localUsers.Contains(call)||RoutesTo(call).Length>0;}
        private void ClearNodeReachability()
        {
            nodeReachabilityCache.Clear();
            cachedNodeReferences=0;
        }
        /// <summary>
        /// Counts node edges before, then subtracts one for each node edge after. Any node edge
        /// that is new or changed returns true right away; otherwise a non-zero balance means a
        /// node edge was removed.
        /// </summary>
        private static bool NodeEdgesChanged(Dictionary<string,Relationship> before,Dictionary<string,Relationship> after)
        {
            // Exactly equal signed counts cannot hide a removal paired with an addition.
            int nodeCountDifference=0;
            foreach(Relationship old in before.Values)if(old.Node)nodeCountDifference++;
            foreach(KeyValuePair<string,Relationship> edge in after)
                if(edge.Value.Node)
                {
                    nodeCountDifference--;Relationship old;
                    if(!before.TryGetValue(edge.Key,out old)||!old.Node||old.Parent!=edge.Value.Parent||old.Child!=edge.Value.Child)return true;
                }
            return nodeCountDifference!=0;
        }
        /// <summary>
        /// Runs a breadth-first search from the peer, seeded with every origin that lists the peer
        /// as a path. Dequeuing an origin merges its edges by parent into a combined index and
        /// re-enqueues reachable parents, so edges added later are scanned. Node children join
        /// reachable; all children, users included, join the returned qualified set.
        /// </summary>
        private HashSet<string> Reachable(string peer)
        {
            NodeReachability cached;
            if(nodeReachabilityCache.TryGetValue(peer,out cached))
            {
                // A cache hit rebuilds the user children from the current edges of the cached
                // origin states, so the cached node set stays valid across user-only edits.
                var result=new HashSet<string>(cached.Nodes,StringComparer.Ordinal);
                foreach(OriginState state in cached.Origins)
                    foreach(KeyValuePair<string,List<Relationship>> parent in state.EdgesByParent)
                        if(cached.Nodes.Contains(parent.Key))
                            foreach(Relationship edge in parent.Value)
                                if(!edge.Node)result.Add(edge.Child);
                return result;
            }
            var reachable=new HashSet<string>(StringComparer.Ordinal){peer};var queue=new Queue<string>();queue.Enqueue(peer);
            var qualified=new HashSet<string>(StringComparer.Ordinal){peer};
            var includedOrigins=new HashSet<string>(StringComparer.Ordinal);
            var states=new List<OriginState>();
            var edges=new Dictionary<string,List<Relationship>>(StringComparer.Ordinal);
            var cursors=new Dictionary<string,int>(StringComparer.Ordinal);
            foreach(KeyValuePair<string,OriginState> origin in origins)
                if(origin.Value.Paths.Contains(peer)&&reachable.Add(origin.Key)){qualified.Add(origin.Key);queue.Enqueue(origin.Key);}
            while(queue.Count>0)
            {
                string current=queue.Dequeue();OriginState state;
                if(origins.TryGetValue(current,out state)&&includedOrigins.Add(current))
                {
                    states.Add(state);
                    foreach(KeyValuePair<string,List<Relationship>> parent in state.EdgesByParent)
                    {
                        List<Relationship> indexed;
                        if(!edges.TryGetValue(parent.Key,out indexed))edges[parent.Key]=indexed=new List<Relationship>();
                        indexed.AddRange(parent.Value);
                        // A parent already reached is queued again so its newly merged edges get
                        // scanned.
                        if(reachable.Contains(parent.Key))queue.Enqueue(parent.Key);
                    }
                }
                List<Relationship> ready;
                if(edges.TryGetValue(current,out ready))
                {
                    // The cursor records how many of this parent's edges were already scanned, so
                    // a repeat visit scans only the new tail.
                    int cursor;cursors.TryGetValue(current,out cursor);
                    for(int i=cursor;i<ready.Count;i++)
                    {
                        Relationship edge=ready[i];qualified.Add(edge.Child);
                        if(edge.Node&&reachable.Add(edge.Child))queue.Enqueue(edge.Child);
                    }
                    cursors[current]=ready.Count;
                }
            }
            // Cost is the number of nodes plus origin states held. Results larger than
            // MaxTotalEdges are returned without caching.
            int cost=reachable.Count+states.Count;
            if(cost<=MaxTotalEdges)
            {
                // If adding this entry would push the total past MaxTotalEdges, the whole cache is
                // cleared first.
                if(cachedNodeReferences>MaxTotalEdges-cost)ClearNodeReachability();
                nodeReachabilityCache.Add(peer,new NodeReachability{Nodes=reachable,Origins=states.ToArray()});
                cachedNodeReferences+=cost;
            }
            return qualified;
        }
        /// <summary>
        /// Uses the cached route keys when they are current, otherwise the union of every peer's
        /// reachability. Removing an origin bumps routeVersion and clears the cache, so later
        /// queries rebuild.
        /// </summary>
        private void PruneUnreachable()
        {
            var reachable=cachedRouteVersion==routeVersion?new HashSet<string>(cachedRoutes.Keys,StringComparer.Ordinal):new HashSet<string>(StringComparer.Ordinal);
            if(cachedRouteVersion!=routeVersion)foreach(string peer in sessions.Keys)reachable.UnionWith(Reachable(peer));
            foreach(string origin in origins.Keys.Where(k=>!reachable.Contains(k)).ToArray()){origins.Remove(origin);ClearNodeReachability();viewVersion++;routeVersion++;}
            needsPrune=false;
        }
        /// <summary>
        /// Drops the leading flag digit and anything from the first colon; for example 4ABC:x gives
        /// ABC.
        /// </summary>
        private static string Call(string slot)
        {
            int separator=slot.IndexOf(':');
            return separator<0?slot.Substring(1):slot.Substring(1,separator-1);
        }
        private static void RequireUtc(DateTime value){if(value.Kind!=DateTimeKind.Utc)throw new ArgumentException("UTC clock required");}
        /// <summary>
        /// Keeps fractional seconds; ticks are 100 ns, so ten million make a second.
        /// </summary>
        private static decimal Seconds(DateTime value){return value.Ticks/10000000m;}
        /// <summary>
        /// Adds the id to midnight of now and shifts by a day when that lands more than 43200
        /// seconds from now, choosing the nearest matching day.
        /// </summary>
        private static decimal ResolveId(decimal id,DateTime now)
        {
            decimal resolved=Seconds(now.Date)+id;decimal delta=resolved-Seconds(now);
            if(delta>43200)resolved-=86400;else if(delta<-43200)resolved+=86400;
            return resolved;
        }
        /// <summary>
        /// One edge: the parent call, the child call, the raw slot it came from, and whether the
        /// child is a node.
        /// </summary>
        private sealed class Relationship{internal string Parent,Child,Slot;internal bool Node;}
        /// <summary>
        /// Holds everything learned from one origin. Paths are the session peers it was heard
        /// through. Edges are the ownership-filtered tree, and AdmissionEdges are the same tree
        /// without local-user filtering; their derived login indexes use login keys. Identities
        /// come from frames and KeepaliveIdentities from merged keepalives.
        /// </summary>
        private sealed class OriginState
        {
            internal decimal LastId;
            internal string Signature;
            internal DateTime Refreshed;
            internal bool LocalOnly,OwnConfigurationKnown;
            internal DateTime OwnConfigurationUtc;
            internal int? KeepaliveUsers;
            internal DateTime KeepaliveUsersUtc;
            internal Dictionary<string,string> DirectUsers=new Dictionary<string,string>(StringComparer.Ordinal);
            internal HashSet<string> DirectUserBases=new HashSet<string>(StringComparer.Ordinal);
            internal readonly HashSet<string> Paths=new HashSet<string>(StringComparer.Ordinal);
            internal readonly Dictionary<string,Relationship> Edges=new Dictionary<string,Relationship>(StringComparer.Ordinal);
            internal Dictionary<string,Relationship> AdmissionEdges=new Dictionary<string,Relationship>(StringComparer.Ordinal);
            internal Dictionary<string,HashSet<string>> AdmissionUsers=new Dictionary<string,HashSet<string>>(StringComparer.Ordinal);
            internal HashSet<string> AdmissionNodes=new HashSet<string>(StringComparer.Ordinal);
            internal Dictionary<string,List<Relationship>> EdgesByParent=new Dictionary<string,List<Relationship>>(StringComparer.Ordinal);
            internal readonly Dictionary<string,string> Identities=new Dictionary<string,string>(StringComparer.Ordinal);
            internal readonly Dictionary<string,string> KeepaliveIdentities=new Dictionary<string,string>(StringComparer.Ordinal);
        }
        /// <summary>
        /// Cached result of one Reachable search: the node set and the origin states that fed it,
        /// whose user edges are re-read on use.
        /// </summary>
        private sealed class NodeReachability{internal HashSet<string> Nodes;internal OriginState[] Origins;}
    }
}
