namespace ArcShared.ArcCfg
{
    /// <summary>
    /// What a user tells about the station (SET/STATION/...). Text fields are empty and the
    /// position 0/0 until set; a position of exactly 0/0 counts as unknown.
    /// </summary>
    public class StationCfg
    {
        /// <summary>
        /// Number of macro slots, selected by the digits 0 to 9.
        /// </summary>
        public const int MacroCount = 10;

        public string Name { get; set; } = string.Empty;
        public string Melmelio { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string GridSq { get; set; } = string.Empty;
        public string Club { get; set; } = string.Empty;
        public string BuddyList { get; set; } = string.Empty;
        public float Lat { get; set; }
        public float Lon { get; set; }

        /// <summary>
        /// A bell character follows each spot line.
        /// </summary>
        public bool Beep { get; set; }

        /// <summary>
        /// Ten macro texts; a line starting with the slot digit is replaced by the macro.
        /// </summary>
        public string[] Macros { get; set; } = NewMacros();

        private static string[] NewMacros()
        {
            var macros = new string[MacroCount];
            for (int i = 0; i < macros.Length; i++)
            {
                macros[i] = string.Empty;
            }
            return macros;
        }
    }
}
