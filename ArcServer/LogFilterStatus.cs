using System.Linq;
using log4net.Appender;
using log4net.Core;
using log4net.Filter;
using log4net.Repository;
using log4net.Repository.Hierarchy;

namespace ArcServer
{
    /// <summary>
    /// Tells whether a routine INFO message reaches ArcServer.log under the logging policy now in
    /// force: the repository threshold, the root level, the appender threshold and the appender's
    /// filter chain are applied in the order log4net applies them.
    /// </summary>
    internal static class LogFilterStatus
    {
        private const string AppenderName = "RollingLogFileAppender";

        internal static string Read(ILoggerRepository repository)
        {
            if (repository == null || !repository.Configured)
                return "logging is not configured";
            var appender = repository.GetAppenders().OfType<AppenderSkeleton>().FirstOrDefault(a => a.Name == AppenderName);
            if (appender == null)
                return "no " + AppenderName + " is configured";
            var info = Level.Info;
            if (repository.Threshold != null && repository.Threshold > info)
                return "INFO messages blocked by logging filters (repository threshold " + repository.Threshold.Name + ")";
            var hierarchy = repository as Hierarchy;
            if (hierarchy != null && hierarchy.Root.EffectiveLevel != null && hierarchy.Root.EffectiveLevel > info)
                return "INFO messages blocked by logging filters (root level " + hierarchy.Root.EffectiveLevel.Name + ")";
            if (appender.Threshold != null && appender.Threshold > info)
                return "INFO messages blocked by logging filters (appender threshold " + appender.Threshold.Name + ")";
            // A routine engine message is run through the filter chain; the first filter that
            // accepts or denies it decides, as log4net does.
            var probe = new LoggingEvent(typeof(LogFilterStatus), repository, "ArcEngine", info, "Status", null);
            for (IFilter filter = appender.FilterHead; filter != null; filter = filter.Next)
            {
                var decision = filter.Decide(probe);
                if (decision == FilterDecision.Deny)
                    return "INFO messages blocked by logging filters (" + filter.GetType().Name + ")";
                if (decision == FilterDecision.Accept)
                    break;
            }
            return "INFO messages allowed by level filters";
        }
    }
}
