#region
using System;
using System.Data;
using System.IO;

using log4net;

using ArcShared.ArcUtils;
#endregion

namespace ArcEngine.ArcCaches
{
    /// <summary>
    /// Band and Mode caching object
    /// </summary>
    public sealed class BandModeCache
    {
        /// <summary> The logging instance </summary>
        private static readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary> The data collection object </summary>
        private DataSet _ds;

        /// <summary>
        /// The lock is static, so every instance shares it for reloads and lookups.
        /// </summary>
        private static readonly Object _locker = new Object();

        /// <summary>
        /// Band is stored as text, Lower and Upper as doubles. The invariant locale keeps number
        /// handling culture-free.
        /// </summary>
        public BandModeCache()
        {
            _ds = new DataSet();
            _ds.Locale = System.Globalization.CultureInfo.InvariantCulture;
            _ds.Tables.Add("BandMode");
            _ds.Tables[0].Columns.Add("Band");
            _ds.Tables[0].Columns.Add("Mode");
            _ds.Tables[0].Columns.Add("Lower", typeof (Double));
            _ds.Tables[0].Columns.Add("Upper", typeof (Double));

            // Reload catches its own failures, so a missing or bad file leaves the cache empty
            // rather than throwing here.
            Init();
        }

        /// <summary>
        /// Initialize the cache
        /// </summary>
        public void Init()
        {
            Reload();
        }

        /// <summary>
        /// Reload the cache
        /// </summary>
        public Boolean Reload()
        {
            lock (_locker)
            {
                // Keep the complete old snapshot until the replacement has
                // loaded.
                DataSet previous = _ds;
                try
                {
                    PrecisionTimer timer = new PrecisionTimer();
                    timer.Start();

                    // Clone copies only the schema, so the new load starts with no rows and
                    // previous stays intact for rollback.
                    _ds = previous.Clone();

                    String file = Path.Combine(ServerDataRuntime.SetupDataRoot, "BandMode.dat");
                    // A missing file throws here and is caught below, keeping the old snapshot.
                    using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read))
                    {
                        var sr = new StreamReader(fs);

                        String readLine = sr.ReadLine();
                        while (readLine != null)
                        {
                            // Empty line, skip
                            // Also check for comment line
                            if (readLine.Length > 0 && (!readLine.StartsWith("#")))
                            {
                                // Process the read line
                                ProcessLine(readLine);
                            }

                            // Read another line
                            readLine = sr.ReadLine();
                        }
                    }

                    timer.Stop();
                    _log.Info(timer + "Band-Mode cache " + _ds.Tables[0].Rows.Count + " records loaded.");
                    return true;
                }
                catch (Exception ex)
                {
                    // One bad line rejects the whole file, not just that line.
                    _ds = previous;
                    _log.Warn("Band/mode reload rejected; previous snapshot retained.", ex);
                }
                return false;
            }
        }

        /// <summary>
        /// Process a data line from the band mode data file
        /// </summary>
        /// <param name="line"></param>
        public void ProcessLine(String line)
        {
            line = UtilsString.ScrubSpaces(line);
            // Each line must split on single spaces into exactly four fields: band, mode, lower
            // and upper, for example "20 CW 14000 14070".
            String[] split = line.Split(' ');
            if (split.Length == 4)
            {
                // Process
                var data = new BandModeDat();
                if (data.ProcessLine(split))
                {
                    DataRow dr = _ds.Tables[0].NewRow();
                    // The "R" format keeps the band's exact digits so the text converts back to
                    // the same value at lookup.
                    dr["Band"] = data.Band.ToString("R",System.Globalization.CultureInfo.InvariantCulture);
                    dr["Mode"] = data.Mode;
                    dr["Lower"] = data.Lower;
                    dr["Upper"] = data.Upper;
                    _ds.Tables[0].Rows.Add(dr);
                }
                else
                    throw new InvalidDataException("Invalid band/mode record.");
            }
            else
                throw new InvalidDataException("Band/mode record must contain four fields.");
        }

        /// <summary>
        /// The main fetch command for this object
        /// </summary>
        /// <param name="freq"> </param>
        /// <param name="band"> </param>
        /// <param name="mode"> </param>
        public void GetBandMode(float freq, ref float band, ref string mode)
        {
            // Going through the round-trip string keeps boundaries as written. For example, 14.07f
            // widens to 14.0699996948… but parses back as 14.07.
            double freqD = AmateurBandPlan.SpotFrequency(freq);
            GetBandMode(freqD, ref band, ref mode);
        }

        /// <summary>
        /// The main fetch command for this object
        /// </summary>
        /// <param name="freq"> </param>
        /// <param name="band"> </param>
        /// <param name="mode"> </param>
        public void GetBandMode(double freq, ref float band, ref string mode)
        {
            lock (_locker)
            {
                try
                {
                    float supplementalBand;
                    string supplementalMode;
                    // Supplemental bands are checked first and set band and mode even when no file
                    // row matches.
                    bool supplemental = AmateurBandPlan.TryGetSupplementalBand(
                        freq, out supplementalBand, out supplementalMode);
                    if (supplemental)
                    {
                        band = supplementalBand;
                        mode = supplementalMode;
                    }

                    // Bounds are inclusive, and the first matching row in file order wins.
                    foreach (DataRow dr in _ds.Tables[0].Rows)
                    {
                        if (freq >= (double)dr["Lower"] && freq <= (double)dr["Upper"] && !Double.IsNaN(freq))
                        {
                            // After a supplemental match, its band number is kept, but the row's
                            // mode replaces the supplemental mode.
                            band = supplemental ? supplementalBand : Convert.ToSingle(dr["Band"].ToString(), System.Globalization.CultureInfo.InvariantCulture);
                            mode = dr["Mode"].ToString();
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are only logged. Band and mode keep whatever they held, including the
                    // caller's values when nothing matched.
                    _log.Error(ex.Message);
                }
            }
        }
    }
    #region BandMode Dat
    class BandModeDat
    {
        public double Band = 0;
        public string Mode = string.Empty;
        public double Lower = 0;
        public double Upper = 0;

        internal bool ProcessLine(string[] split)
        {
            if (IsValidLine(split))
            {
                Band = Convert.ToDouble(split[0], System.Globalization.CultureInfo.InvariantCulture);
                Mode = split[1];
                Lower = Convert.ToDouble(split[2], System.Globalization.CultureInfo.InvariantCulture);
                Upper = Convert.ToDouble(split[3], System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The first, third and fourth fields must pass IsFloat, and the mode must be 1 to 4
        /// characters.
        /// </summary>
        private static bool IsValidLine(string[] split)
        {
            // Ensure valid float, first field
            if (!split[0].IsFloat())
                return false;

            // Ensure valid length for mode
            if ((split[1].Length == 0) || (split[1].Length > 4))
                return false;

            // Ensure valid for lower & upper limits
            if (!split[2].IsFloat() || !split[3].IsFloat())
                return false;

            // Everything is valid! Hooray
            return true;
        }
    }
    #endregion

    #region AmateurBandPlan
    /// <summary>
    /// Shared band/mode taxonomy for supplemental amateur bands.
    /// </summary>
    static class AmateurBandPlan
    {
        /// <summary>
        /// Normalize before every lookup. A C# float literal can otherwise fail a
        /// canonical equality test at a segment boundary after NumberFormatter rounds.
        /// </summary>
        internal static double SpotFrequency(float frequency)
        {
            return Double.Parse(frequency.ToString("R", System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static bool TryGetSupplementalBand(double frequency, out float band, out string mode)
        {
            band = 0;
            mode = String.Empty;

            // All lookup bounds are inclusive.
            if (frequency >= 135.7 && frequency <= 137.8)
            {
                // For example, 136.0 gives band 2200 in CW.
                band = 2200;
                mode = "CW";
            }
            else if (frequency >= 472.0 && frequency <= 479.0)
            {
                band = 630;
                mode = "CW";
            }
            else if (frequency >= 5200.0 && frequency <= 5500.0)
            {
                // U.S. transmitters use USB on these channels.
                band = 60;
                mode = "SSB";
            }

            // A zero band means no match, since no range assigns 0.
            return band != 0;
        }

        internal static bool IsSupplementalBand(float frequency)
        {
            float band; string mode;
            return TryGetSupplementalBand(SpotFrequency(frequency), out band, out mode);
        }
    }
    #endregion
}
