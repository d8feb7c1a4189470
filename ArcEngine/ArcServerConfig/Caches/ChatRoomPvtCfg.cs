/*
 * Settings for private chat group definitions, holding only the reload-on-change switch, which the
 * constructor turns on. In a property grid the class appears as an expandable node labelled by
 * ToString.
 */
using System.ComponentModel;

namespace ArcEngine.ArcServerConfig.Caches
{
    /// <summary>
    /// The single property is marked not browsable, so the expanded node lists no editable rows.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class ChatRoomPvtCfg
    {
        //--------------------------------------------------------------------------
        // ACTUAL MEMBERS
        [Description("Reload this memory cache when its source text file changes, so updated local data can take effect without restarting the server.")]
        [DisplayName("Reload Changed Files")]
        [Browsable(false)]
        public bool AutoReload { get; set; }

        //--------------------------------------------------------------------------
        // CONSTRUCTORS
        public ChatRoomPvtCfg()
        {
            AutoReload = true;
        }
        public override string ToString()
        {
            return "Private chat group definitions";
        }	

    }
}
