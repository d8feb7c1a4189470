using System;
using System.ComponentModel;

namespace ArcEngine.ArcServerConfig.Caches
{
    /// <summary>
    /// Holds the configuration of every memory cache, history table and downloaded dataset. The
    /// property names are the keys the migrations and the hosted dataset list use, so renaming one
    /// changes which setting a migration touches.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class CacheCfgManager
    {
        //--------------------------------------------------------------------------
        // HISTORY AND MEMORY CACHES
        [Description("DX spot history and memory cache limits.")]
        [DisplayName("DX Spots")]
        public DxCacheCfg Dx { get; set; }

        /// <summary>
        /// Each property name is also its XML element name. A value saved under an old name is no
        /// longer read after a rename.
        /// </summary>
        [Description("Announcement history and memory cache limits.")]
        [DisplayName("Announcements")]
        public AnnCacheCfg Ann { get; set; }

        /// <summary>
        /// Without a DisplayName the grid shows the property name itself, here Talk. The same holds
        /// for Log, User, Mail and Node.
        /// </summary>
        [Description("Talk message history and memory cache limits.")]
        public TalkCacheCfg Talk { get; set; }

        [Description("Weather message history and memory cache limits.")]
        [DisplayName("WX")]
        public WxCacheCfg Wx { get; set; }

        [Description("WWV propagation history and memory cache limits.")]
        [DisplayName("WWV")]
        public WwvCacheCfg Wwv { get; set; }

        [Description("WCY propagation history limits.")]
        [DisplayName("WCY")]
        public WcyCacheCfg Wcy { get; set; }

        [Description("Database log history and memory cache limits.")]
        public LogCacheCfg Log { get; set; }

        [Description("Saved user record retention.")]
        public UserCacheCfg User { get; set; }

        [Description("Mail retention.")]
        public MailCacheCfg Mail { get; set; }

        [Description("Saved node record retention.")]
        public NodeCacheCfg Node { get; set; }

        //--------------------------------------------------------------------------
        // DOWNLOADED REFERENCE DATA
        [Description("Country, continent and zone data (cty_wt_mod.dat).")]
        [DisplayName("Country Data")]
        public CtyCacheCfg Cty { get; set; }

        [Description("Frequency and mode reference data (BandMode.dat).")]
        [DisplayName("Band / Mode")]
        public BandModeCacheCfg BandMode { get; set; }

        [Description("Cluster node connection directory (DxCluster.dat).")]
        [DisplayName("Cluster Directory")]
        public DxClusterCacheCfg DxCluster { get; set; }

        [Description("FOC membership reference list (FocMembers.dat).")]
        [DisplayName("FOC Members")]
        public FocCacheCfg Foc { get; set; }

        [Description("LoTW user activity list (LotwUsers.dat).")]
        [DisplayName("LoTW Users")]
        public LotwCacheCfg Lotw { get; set; }

        [Description("Super check partial callsign list (Master.scp.dat).")]
        [DisplayName("Master Callsigns")]
        public MasterCallCacheCfg MasterCall { get; set; }

        [Description("Most wanted DXCC entities (DxPubTop100.dat).")]
        [DisplayName("Most Wanted")]
        public Top100CacheCfg Top100 { get; set; }

        [Description("US and Canadian callbook downloads and optional legacy export.")]
        [DisplayName("US / Canadian Callbook")]
        public CallbookCfg Callbook { get; set; }

        //--------------------------------------------------------------------------
        // DOWNLOADED BLOCK LISTS
        [Description("Spot text checking list (BadWord.dat).")]
        [DisplayName("Bad Words")]
        public BadWordCacheCfg BadWord { get; set; }

        [Description("Callsign blocking list (CallBlock.dat).")]
        [DisplayName("Call Block")]
        public CallBlockCacheCfg CallBlock { get; set; }

        [Description("Connection blocking list (ConnectBlock.dat).")]
        [DisplayName("Connect Block")]
        public ConnectBlockCacheCfg ConnectBlock { get; set; }

        [Description("DX spot blocking list (DxSpotBlock.dat).")]
        [DisplayName("DX Spot Block")]
        public DxSpotBlockCacheCfg DxSpotBlock { get; set; }

        [Description("Legacy IP lockout list (IpLockout.dat). After the Security migration its rules are administered under Security and this list is no longer downloaded or reloaded.")]
        [DisplayName("IP Lockout (legacy)")]
        public IpLockoutCacheCfg IpLockout { get; set; }

        //--------------------------------------------------------------------------
        // LOCAL CHAT GROUPS
        [Browsable(false)]
        public ChatRoomPubCfg ChatRoomPub { get; set; }

        /// <summary>
        /// The chat group sections are hidden from the grid but are still saved with the
        /// configuration.
        /// </summary>
        [Browsable(false)]
        public ChatRoomPvtCfg ChatRoomPvt { get; set; }

        //--------------------------------------------------------------------------
        // MIGRATION STATE
        [Description("Dataset names (for example \"Cty; Lotw\") whose source address the automatic source migrations must leave unchanged. Separate names with spaces, commas, semicolons or new lines.")]
        [DisplayName("Custom Dataset Sources")]
        public string CustomDatasetSources { get; set; }

        /// <summary>
        /// The revision counters are hidden from the grid but still saved. A newly constructed
        /// object holds zero in each until MarkSourcesCurrent runs.
        /// </summary>
        [Browsable(false)]
        public int HostedEndpointRevision { get; set; }

        [Browsable(false)]
        public int AuthoritativeSourceRevision { get; set; }

        [Browsable(false)]
        public int ArclusterDatasetRevision { get; set; }

        [Browsable(false)]
        public int DefaultSourceUrlRevision { get; set; }

        //--------------------------------------------------------------------------
        // CONSTRUCTORS
        public CacheCfgManager()
        {
            // Every section is created here so that none is null on a new object. XmlSerializer
            // runs this constructor before applying saved values, so a section missing from an
            // older file keeps these defaults.
            Dx = new DxCacheCfg();
            Ann = new AnnCacheCfg();
            Talk = new TalkCacheCfg();
            Wx = new WxCacheCfg();
            Wwv = new WwvCacheCfg();
            Wcy = new WcyCacheCfg();
            Log = new LogCacheCfg();
            User = new UserCacheCfg();
            Mail = new MailCacheCfg();
            Node = new NodeCacheCfg();
            Cty = new CtyCacheCfg();
            BandMode = new BandModeCacheCfg();
            DxCluster = new DxClusterCacheCfg();
            Foc = new FocCacheCfg();
            Lotw = new LotwCacheCfg();
            MasterCall = new MasterCallCacheCfg();
            Top100 = new Top100CacheCfg();
            Callbook = new CallbookCfg();
            BadWord = new BadWordCacheCfg();
            CallBlock = new CallBlockCacheCfg();
            ConnectBlock = new ConnectBlockCacheCfg();
            DxSpotBlock = new DxSpotBlockCacheCfg();
            IpLockout = new IpLockoutCacheCfg();
            ChatRoomPub = new ChatRoomPubCfg();
            ChatRoomPvt = new ChatRoomPvtCfg();
            // An empty string, unlike null, is written out as an empty element rather than being
            // omitted from the saved XML.
            CustomDatasetSources = string.Empty;
        }

        /// <summary>
        /// A configuration written before the current source addresses existed has no migration
        /// history to review, so a new object starts with every revision already current.
        /// </summary>
        internal void MarkSourcesCurrent()
        {
            // This also writes the revision held inside BandMode and DxCluster, so both must be
            // non-null when it runs. The constructor ensures that unless they have since been
            // replaced.
            HostedEndpointRevision = 1;
            AuthoritativeSourceRevision = 1;
            ArclusterDatasetRevision = 3;
            DefaultSourceUrlRevision = 1;
            BandMode.EndpointRevision = 1;
            DxCluster.EndpointRevision = 1;
        }

        /// <summary>
        /// Shown as the collapsed summary of the section in the property grid.
        /// </summary>
        public override string ToString()
        {
            return "Reference data, block lists and history retention";
        }
    }
}
