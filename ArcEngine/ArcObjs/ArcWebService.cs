/*
 * Keeps the object manager it was built with, and Process hands ArcWsUpdateTask to the thread pool
 * so the caller returns at once.
 */
using log4net;
using ArcEngine;

namespace ArcEngine.ArcObjs
{
    public sealed class ArcWebService
    {
        private ObjectManager _om;
        private static readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public ArcWebService(ObjectManager om)
		{
            _om = om;
		}
		public void Process()
        {
            // QueueUserWorkItem returns immediately; the task runs later on a pool thread with an
            // empty string as its state.
            System.Threading.ThreadPool.QueueUserWorkItem(ArcWsUpdateTask, string.Empty);
        }
        private static void ArcWsUpdateTask(object junk)
        {
        }
    }
}
