/*
 * Gives the engine one place to reach its caches. Ten caches are built once in the constructor and
 * held in properties; the rest are fetched from the object manager's Factory on every property
 * read, so how long those instances live is up to the factory. PreLoad touches a set of factory
 * caches at startup, and ShutDown stops the command queue and then writes in-memory caches back to
 * the database.
 */
using System.Reflection;
using ArcShared.ArcUtils;
using log4net;

namespace ArcEngine.ArcCaches
{
    //--------------------------------------------------------------
    // CacheManager
    //--------------------------------------------------------------
    public sealed class CacheManager
    {
        #region Variables
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly Factory _factory;
        /// <summary>
        /// True only while the configured legacy IP migration revision is below 1, for example 0;
        /// it decides whether PreLoad touches the IP lockout cache.
        /// </summary>
        private readonly bool _legacyIpFilesActive;

        /// <summary>
        /// These caches are owned here: their setters are private and only the constructor assigns
        /// them, so they are created once and never replaced.
        /// </summary>
        internal FocCache Foc { get; private set; }
        internal DxCache Dx { get; private set; }
        internal SkimmerCt1bohCache SkimmerCt1boh { get; private set; }
        internal AnnCache Ann { get; private set; }
        internal WxCache Wx { get; private set; }
        internal WwvCache Wwv { get; private set; }
        internal WcyCache Wcy { get; private set; }
        internal TalkCache Talk { get; private set; }
        internal LogCache Log { get; private set; }
        internal PcxxCmdQueueCache PcxxCmdQueue { get; private set; }
        #endregion


        //--------------------------------------------------------------
        // Constructor
        //--------------------------------------------------------------
        internal CacheManager(ObjectManager om)
        {
            _log.Info("Cache Manager is starting.");

            _factory = om.Factory;
            _legacyIpFilesActive = om.ArcServerCfg.Security.LegacyIpMigrationRevision < 1;

            // Most of these take the server configuration; the command queue cache takes the whole
            // object manager instead.
            Foc = new FocCache();
            Dx = new DxCache(om.ArcServerCfg);
            SkimmerCt1boh = new SkimmerCt1bohCache();
            Ann = new AnnCache(om.ArcServerCfg);
            Wx = new WxCache(om.ArcServerCfg);
            Wwv = new WwvCache(om.ArcServerCfg);
            Wcy = new WcyCache(om.ArcServerCfg);
            Talk = new TalkCache(om.ArcServerCfg);
            Log = new LogCache(om.ArcServerCfg);
            PcxxCmdQueue = new PcxxCmdQueueCache(om);
        }


        //--------------------------------------------------------------
        // PreLoad
        //--------------------------------------------------------------
        internal void PreLoad()
        {
            // Force factory build of new clients
            _ = BadWord;
            _ = BandMode;
            _ = Cty;
            _ = DxCluster;
            _ = DxSpotBlock;
            // The IP lockout cache is preloaded only while legacy IP files are active; otherwise
            // it is left until something reads the property.
            if (_legacyIpFilesActive) _ = IpLockout;
            _ = Lotw;
            _ = MasterCall;
            _ = Top100;
            _ = CallBlock;
            _ = ConnectBlock;
        }

        #region Caches
        /// <summary>
        /// Every getter below calls the factory afresh on each read, so a caller that reads one
        /// repeatedly goes through the factory each time.
        /// </summary>
        internal ConnectsCache Connects
        {
            get { return _factory.GetConnectsCache(); }
        }
        internal DxClusterListCache DxCluster
        {
            get { return _factory.GetDxClusterListCache(); }
        }
        internal LotwCache Lotw
        {
            get { return _factory.GetLotwCache(); }
        }
        internal BadWordCache BadWord
        {
            get { return _factory.GetBadWordCache(); }
        }
        internal BandModeCache BandMode
        {
            get { return _factory.GetBandModeCache(); }
        }
        internal DxSpotBlockCache DxSpotBlock
        {
            get { return _factory.GetDxSpotBlockCache(); }
        }
        internal CallBlockCache CallBlock
        {
            get { return _factory.GetCallBlockCache(); }
        }
        internal ConnectBlockCache ConnectBlock
        {
            get { return _factory.GetConnectBlockCache(); }
        }
        internal CallBookExtCache CallBookExt
        {
            get { return _factory.GetCallBookExtCache(); }
        }
        /// <summary>
        /// The only public accessor in this region; MasterCallCache uses it for callbook lookups.
        /// </summary>
        public ArcEngine.Callbook.UsVeCallbook UsVeCallbook
        {
            get { return _factory.GetUsVeCallbook(); }
        }
        internal CtyCache Cty
        {
            get { return _factory.GetCtyCache(); }
        }
        internal ChatRoomPvtCache ChatRoomPvt
        {
            get { return _factory.GetChatRoomPvtCache(); }
        }
        internal ChatRoomPubCache ChatRoomPub
        {
            get { return _factory.GetChatRoomPubCache(); }
        }
        internal MasterCallCache MasterCall
        {
            get { return _factory.GetMasterCallCache(); }
        }
        internal UserCache User
        {
            get { return _factory.GetUserCache(); }
        }
        internal DxSpotUniqueCache DxSpotUnique
        {
            get { return _factory.GetDxSpotUniqueCache(); }
        }
        internal MailCache Mail
        {
            get { return _factory.GetMailCache(); }
        }
        internal IpLockoutCache IpLockout
        {
            get { return _factory.GetIpLockout(); }
        }
        internal  ProtocolCache Protocol
        {
            get { return _factory.GetProtocolCache(); }
        }
        internal WsPcxxCache WsPcxxCache
        {
            get { return _factory.GetWsPcxxCache(); }
        }
        internal Top100Cache Top100
        {
            get { return _factory.GetTop100Cache(); }
        }
        internal LoginMsgCache LoginMsg
        {
            get { return _factory.GetLoginMsgCache(); }
        }
        #endregion

        #region API
        /// <summary>
        /// The saves run one after another with no exception handling, so a throw from one SaveToDb
        /// skips every save after it.
        /// </summary>
        internal void ShutDown()
        {
            // The command queue is checked for null and shut down before any cache is saved; the
            // other owned caches are used without a check.
            if (PcxxCmdQueue != null) PcxxCmdQueue.ShutDown();
            Ann.SaveToDb();
            Dx.SaveToDb();
            Talk.SaveToDb();
            Wwv.SaveToDb();
            Wcy.SaveToDb();
            Wx.SaveToDb();
            // User is read through the factory here, unlike the owned caches around it.
            User.SaveToDb();
            Log.SaveToDb();
        }
        #endregion
   }
}
