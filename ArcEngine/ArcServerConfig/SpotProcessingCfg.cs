/*
 * Holds the skimmer quality switch and six per-type caps on how many stored items one user request
 * may return, all edited in the property grid and given defaults in the constructor.
 */
using System;
using System.ComponentModel;

namespace ArcEngine.ArcServerConfig
{
    /// <summary>
    /// Spot handling switches and the largest history a user may request per command. These are
    /// request limits only; database retention is configured with the caches.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class SpotProcessingCfg
    {
        /// <summary>
        /// Defaults to off, so filters that use skimmer quality terms are refused until it is
        /// enabled.
        /// </summary>
        [DisplayName("Skimmer quality processing")]
        [Description("Classify skimmer spots with the CT1BOH skimmer data so DX filters can select by skimmer quality. Filters using skimmer quality terms are refused while this is off.")]
        public bool EnableCt1bohProcessing { get; set; }

        /// <summary>
        /// The six limits are plain Int32 values with no setter checks; nothing in this class
        /// refuses zero, negative or very large counts.
        /// </summary>
        [DisplayName("Maximum announcements per request")]
        [Description("Largest number of announcements a user can request or set as a default count.")]
        public Int32 MaxNmbrAnnSpots { get; set; }

        [DisplayName("Maximum DX spots per request")]
        [Description("Largest number of DX spots a user can request or set as a default count.")]
        public Int32 MaxNmbrDxSpots { get; set; }

        [DisplayName("Maximum talk messages per request")]
        [Description("Largest number of talk messages a user can request or set as a default count.")]
        public Int32 MaxNmbrTalkSpots { get; set; }

        [DisplayName("Maximum WWV reports per request")]
        [Description("Largest number of WWV reports a user can request or set as a default count.")]
        public Int32 MaxNmbrWwvSpots { get; set; }

        [DisplayName("Maximum WCY reports per request")]
        [Description("Largest number of WCY reports a user can request or set as a default count.")]
        public Int32 MaxNmbrWcySpots { get; set; }

        [DisplayName("Maximum WX reports per request")]
        [Description("Largest number of WX reports a user can request or set as a default count.")]
        public Int32 MaxNmbrWxSpots { get; set; }

        /// <summary>
        /// Every request limit starts at the same value, 100, and each can be changed without
        /// affecting the others.
        /// </summary>
        public SpotProcessingCfg()
        {
            EnableCt1bohProcessing = false;
            MaxNmbrAnnSpots = 100;
            MaxNmbrDxSpots = 100;
            MaxNmbrTalkSpots = 100;
            MaxNmbrWwvSpots = 100;
            MaxNmbrWcySpots = 100;
            MaxNmbrWxSpots = 100;
        }

        public override string ToString()
        {
            return "Spot handling and history request limits";
        }
    }
}
