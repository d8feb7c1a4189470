using System.Diagnostics;
using System.Globalization;

namespace ArcShared.ArcUtils
{
    /// <summary>
    /// Measures one span of work. ToString gives the seconds in the log prefix form "[0.00123] ".
    /// </summary>
    public sealed class PrecisionTimer
    {
        private readonly Stopwatch watch = new Stopwatch();

        public void Start()
        {
            watch.Restart();
        }

        public void Stop()
        {
            watch.Stop();
        }

        /// <summary>Seconds measured so far; the timer may still be running.</summary>
        public double Duration
        {
            get { return watch.Elapsed.TotalSeconds; }
        }

        public override string ToString()
        {
            return Duration.ToString("[0.00000] ", CultureInfo.InvariantCulture);
        }
    }
}
