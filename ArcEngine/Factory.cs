using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using ArcEngine.ArcCaches;
using ArcEngine.ArcCmds;
using ArcEngine.ArcCmds.NodeProcessor;
using log4net;

namespace ArcEngine
{
    /// <summary>
    /// Hands out command handlers by name and the shared caches. A handler is created new for
    /// every request, because spot handlers keep per-spot state. Each cache is built on first use
    /// and the same instance is returned afterwards; a cache whose construction throws is tried
    /// again on the next request.
    /// </summary>
    internal sealed class Factory
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Node code names (NodeCmdCfgs) and registered user names that differ from the class that
        /// handles them.
        /// </summary>
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Ar17DxSpot", "DxSpotAr17" },
            { "Ar19AnnWx", "AnnWxAr19" },
            { "Pc11DxSpot", "DxSpotPc11" },
            { "Pc12AnnWx", "AnnWxPc12" },
            { "Pc18Init", "InitPc18" },
            { "Pc20InitTurnaround", "InitTurnaroundPc20" },
            { "Pc22InitComplete", "InitCompletePc22" },
            { "Pc23WwvSpot", "WwvSpotPc23" },
            { "Pc73WcySpot", "WcySpotPc73" },
            { "Pc38InitStart", "InitStartPc38" },
            { "Pc41UserInfo", "UserInfoPc41" },
            { "Pc51Ping", "PingPc51" },
            { "Ar99DxSpotTelnet", "DxSpotTelnet" },
            { "Ar98DxSpotMirc", "DxSpotMirc" },
            { "Ar97DxRbnPlaybackSpot", "DxSpotRbnPlayback" },
            // DXTEST runs the DX command, which switches to echo-only mode on "dxtest".
            { "DxTest", "DxSpotUser" },
            // The PC9x queue asks by the first four characters of the line. Topology lines go to
            // their handlers here, because their NodeCmdCfgs entry would queue them again.
            { "PC16", "AddUserPc16" },
            { "PC17", "DeleteUserPc17" },
            { "PC19", "AddNodePc19" },
            { "PC21", "DeleteNodePc21" },
        };

        /// <summary>Every command class of this assembly by its class name.</summary>
        private static readonly Dictionary<string, Type> Commands = LoadableTypes()
            .Where(t => t.IsClass && !t.IsAbstract && typeof(IArcCmd).IsAssignableFrom(t) && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            .GroupBy(t => t.Name, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        /// <summary>Code names of the node protocol keys, so "PC11" resolves like its key.</summary>
        private static readonly Dictionary<string, string> NodeKeys = new NodeCmdCfgs().List
            .GroupBy(c => c.Key, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().CodeName, StringComparer.Ordinal);

        private readonly object _gate = new object();
        private ConnectsCache _connects;
        private DxClusterListCache _dxClusterList;
        private LotwCache _lotw;
        private BadWordCache _badWord;
        private BandModeCache _bandMode;
        private DxSpotBlockCache _dxSpotBlock;
        private CallBlockCache _callBlock;
        private ConnectBlockCache _connectBlock;
        private CallBookExtCache _callBookExt;
        private ArcEngine.Callbook.UsVeCallbook _usVeCallbook;
        private CtyCache _cty;
        private ChatRoomPvtCache _chatRoomPvt;
        private ChatRoomPubCache _chatRoomPub;
        private MasterCallCache _masterCall;
        private UserCache _user;
        private DxSpotUniqueCache _dxSpotUnique;
        private MailCache _mail;
        private IpLockoutCache _ipLockout;
        private ProtocolCache _protocol;
        private WsPcxxCache _wsPcxx;
        private Top100Cache _top100;
        private LoginMsgCache _loginMsg;

        /// <summary>
        /// Returns a new handler for a class name, a node code name or a four-character node key,
        /// or null when the name is unknown.
        /// </summary>
        internal IArcCmd GetNodeUserCommand(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            // A node key ("PC11") first becomes its code name, then a code name or registered
            // name becomes its class name.
            string className = name;
            string mapped;
            if (!Commands.ContainsKey(className) && !Aliases.ContainsKey(className) && NodeKeys.TryGetValue(className, out mapped))
            {
                className = mapped;
            }
            if (Aliases.TryGetValue(className, out mapped))
            {
                className = mapped;
            }

            Type type;
            if (!Commands.TryGetValue(className, out type))
            {
                _log.Warn("No command handler for " + name);
                return null;
            }
            return (IArcCmd)Activator.CreateInstance(type, true);
        }

        internal ConnectsCache GetConnectsCache() { return Get(ref _connects, () => new ConnectsCache()); }
        internal DxClusterListCache GetDxClusterListCache() { return Get(ref _dxClusterList, () => new DxClusterListCache()); }
        internal LotwCache GetLotwCache() { return Get(ref _lotw, () => new LotwCache()); }
        internal BadWordCache GetBadWordCache() { return Get(ref _badWord, () => new BadWordCache()); }
        internal BandModeCache GetBandModeCache() { return Get(ref _bandMode, () => new BandModeCache()); }
        internal DxSpotBlockCache GetDxSpotBlockCache() { return Get(ref _dxSpotBlock, () => new DxSpotBlockCache()); }
        internal CallBlockCache GetCallBlockCache() { return Get(ref _callBlock, () => new CallBlockCache()); }
        internal ConnectBlockCache GetConnectBlockCache() { return Get(ref _connectBlock, () => new ConnectBlockCache()); }
        internal CallBookExtCache GetCallBookExtCache() { return Get(ref _callBookExt, () => new CallBookExtCache()); }
        internal ArcEngine.Callbook.UsVeCallbook GetUsVeCallbook() { return Get(ref _usVeCallbook, () => new ArcEngine.Callbook.UsVeCallbook()); }
        internal CtyCache GetCtyCache() { return Get(ref _cty, () => new CtyCache()); }
        internal ChatRoomPvtCache GetChatRoomPvtCache() { return Get(ref _chatRoomPvt, () => new ChatRoomPvtCache()); }
        internal ChatRoomPubCache GetChatRoomPubCache() { return Get(ref _chatRoomPub, () => new ChatRoomPubCache()); }
        internal MasterCallCache GetMasterCallCache() { return Get(ref _masterCall, () => new MasterCallCache()); }
        internal UserCache GetUserCache() { return Get(ref _user, () => new UserCache()); }
        internal DxSpotUniqueCache GetDxSpotUniqueCache() { return Get(ref _dxSpotUnique, () => new DxSpotUniqueCache()); }
        internal MailCache GetMailCache() { return Get(ref _mail, () => new MailCache()); }
        internal IpLockoutCache GetIpLockout() { return Get(ref _ipLockout, () => new IpLockoutCache()); }
        internal ProtocolCache GetProtocolCache() { return Get(ref _protocol, () => new ProtocolCache()); }
        internal WsPcxxCache GetWsPcxxCache() { return Get(ref _wsPcxx, () => new WsPcxxCache()); }
        internal Top100Cache GetTop100Cache() { return Get(ref _top100, () => new Top100Cache()); }
        internal LoginMsgCache GetLoginMsgCache() { return Get(ref _loginMsg, () => new LoginMsgCache()); }

        /// <summary>
        /// Types of this assembly; when some cannot be loaded (a missing optional dependency), the
        /// others are still used.
        /// </summary>
        private static IEnumerable<Type> LoadableTypes()
        {
            try
            {
                return typeof(Factory).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                _log.Warn("Some command types could not be loaded: " + ex.Message);
                return ex.Types.Where(t => t != null);
            }
        }

        /// <summary>
        /// One lock guards every first construction, so two threads never build the same cache;
        /// the lock is re-entrant, so a cache may ask for another while it is being built.
        /// </summary>
        private T Get<T>(ref T field, Func<T> create) where T : class
        {
            T value = Volatile.Read(ref field);
            if (value != null)
            {
                return value;
            }
            lock (_gate)
            {
                if (field == null)
                {
                    Volatile.Write(ref field, create());
                }
                return field;
            }
        }
    }
}
