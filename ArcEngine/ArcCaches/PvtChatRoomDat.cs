/*
 * Parses one "name=routes" line of private chat-room data into a name and a comma-wrapped route
 * list, and compares itself to a string by name.
 */
using System;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCaches
{
    //--------------------------------------------------------------
    // PvtChatRoomDat
    //--------------------------------------------------------------
    internal class PvtChatRoomDat : IEquatable<string>
    {
        #region Variables
        internal string Name = string.Empty;
        internal string Routes = string.Empty;
        #endregion


        #region Internal API
        internal bool ParseLine(string line)
        {
            // Splitting at the last '=' lets the name itself contain '='; a line with no '=' or
            // starting with '=' is rejected and leaves both fields unchanged.
            int split = line.LastIndexOf("=");
            if (split > 0)
            {
                Name = line.Substring(0, split);
                Routes = line.Substring(split + 1);
                Routes = UtilsString.ScrubSpaces(Routes);
                Routes = Routes.Replace(" ", string.Empty);
                // Once spaces are removed, the routes are wrapped in commas so every route, first
                // and last included, is bounded by commas.
                Routes = "," + Routes + ",";
                return true;
            }
            return false;
        }


        public bool Equals(string name)
        {
            // Exact, case-sensitive comparison with Name.
            return Name == name;
        }
        #endregion
    }
}
