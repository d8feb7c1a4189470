/*
 * Settings for public chat group definitions: a download preference and a reload-on-change switch.
 * The constructor turns both on, and a property grid shows them together as one expandable node.
 */
using System.ComponentModel;

namespace ArcEngine.ArcServerConfig.Caches
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class ChatRoomPubCfg
    {
        //--------------------------------------------------------------------------
        // ACTUAL MEMBERS
        [Description("Legacy public chat definition download preference. The automatic download path is currently inactive; changing this value does not initiate downloads.")]
        [DisplayName("Automatic Downloads")]
        public bool AutoDownload { get; set; }

        /// <summary>
        /// Browsable(false) keeps this switch out of the grid. This section has no Url property,
        /// unlike the sections that download their data, so it carries no source address.
        /// </summary>
        [Description("Reload this memory cache when its source text file changes, so updated local data can take effect without restarting the server.")]
        [DisplayName("Reload Changed Files")]
        [Browsable(false)]
        public bool AutoReload { get; set; }

        //--------------------------------------------------------------------------
        // CONSTRUCTORS
        public ChatRoomPubCfg()
        {
            AutoDownload = true;
            AutoReload = true;
        }
        public override string ToString()
        {
            return "Public chat group definitions";
        }	

    }
}
