/*
 * Wraps a UsVeCallbook created for the given vendor and forwards each Search, with its call and
 * country, straight to it.
 */
using ArcShared.ArcUtils;
using ArcEngine.Callbook;

namespace ArcEngine.ArcCaches
{
    //--------------------------------------------------------------
    // CallBookExtCache
    //--------------------------------------------------------------
    public sealed class CallBookExtCache
    {
        //--------------------------------------------------------------
        // Constructor
        //--------------------------------------------------------------
        public CallBookExtCache(string vendor)
        {
            UsVeSource = new UsVeCallbook(vendor);
        }

        public ArcInterfaces.CallbookData Search(string call, string cty)
        {
            return UsVeSource.Search(call, cty);
        }

        #region Variables
        /// <summary>
        /// Set once by the constructor and never replaced.
        /// </summary>
        private UsVeCallbook UsVeSource;
        #endregion
    }
}
