/*
 * Builds a comma-separated call history file from a plain list of callsigns. Process reads each
 * line of the "users" file beside the assembly and finds the call's country through the object
 * manager's country cache. Only calls in the accepted prefix or country lists are searched in the
 * callbook. Each hit becomes one row of users.hst holding the first word of the first name, the
 * state in two columns, and a bearing from the fixed home position set at the start of Process.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ArcInterfaces;
using ArcShared;
using ArcShared.ArcCfg;
using ArcShared.ArcUtils;
using ArcEngine.ArcCmds;
using ArcEngine.ArcObjs;
using ArcEngine.ArcServerConfig.Caches;
using log4net;

namespace ArcEngine.ContestProcessing
{
    public class N1mmCallHist
    {
        static private readonly ILog log = LogManager.GetLogger(typeof(N1mmCallHist));
        private Dictionary<string, CaCtyStruct> CachedCountries = null;   //New dictionary for this particular function
        private float homeLat, homeLon;

        // Prefixes that are looked up in the callbook
        private static readonly string[] AcceptedPrefixes =
        {
            "PREFIX_01", "PREFIX_02", "PREFIX_03", "PREFIX_04", "PREFIX_05",
            "PREFIX_06", "PREFIX_07", "PREFIX_08", "PREFIX_09", "PREFIX_10",
            "PREFIX_11", "PREFIX_12", "PREFIX_13", "PREFIX_14", "PREFIX_15"
        };

        // Countries that are looked up in the callbook
        private static readonly string[] AcceptedCountries =
        {
            "COUNTRY_01", "COUNTRY_02", "COUNTRY_03", "COUNTRY_04"
        };

        public void Process(ObjectManager om)
        {
            try
            {
                CachedCountries = new Dictionary<string, CaCtyStruct>();

                // the input and result files live beside the assembly
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string fn = Path.Combine(dir, "users");
                string resultFile = Path.Combine(dir, "users.hst");

                // home station position used for the bearings; the node's own station
                // configuration is left as it is.
                homeLat = 30.898f;
                homeLon = -97.3791f;

                // The writer opens before the input, so if "users" is missing the outer catch ends
                // the run and users.hst keeps only the header row.
                using (StreamWriter sw = new StreamWriter(resultFile))
                {
                    sw.WriteLine("Call,Name,State,Sect,UserText");

                    using (FileStream fs = new FileStream(fn, FileMode.Open, FileAccess.Read))
                    {
                        using (StreamReader sr = new StreamReader(fs))
                        {
                            string Line = sr.ReadLine();
                            while (Line != null)
                            {
                                // A failure on one callsign is swallowed here, so the rest of the
                                // list is still processed.
                                try
                                {
                                    // Blank lines are skipped, and so is any line containing '#'
                                    // anywhere, which also drops a callsign written before a '#'
                                    // on the same line.
                                    if (Line.Length > 0 && !Line.Contains("#"))
                                    {
                                        CtyInfo cty = om.Caches.Cty.CtyInfoFromCall(Line);
                                        if (cty != null && IsCallbookCountry(cty))
                                        {
                                            CallbookData cb = om.Caches.UsVeCallbook.Search(Line);
                                            if (cb != null)
                                            {
                                                // The leading space is kept in the user text, so a
                                                // bearing of 123.45 is written as " 123.45".
                                                string userText = " " + GetBearing(cb);

                                                // The state fills both the State and Sect columns,
                                                // and fields are not quoted, so a comma inside a
                                                // name would shift the later columns.
                                                sw.WriteLine(cb.Call + "," + FirstWord(cb.FirstName) + "," + cb.State + "," + cb.State + "," + userText);
                                            }
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                }

                                // Get next callsign
                                Line = sr.ReadLine();
                            }
                        }
                    }
                    sw.Close();
                }
            }
            catch (Exception) { }
        }

        #region Local Methods

        private bool IsCallbookCountry(CtyInfo cty)
        {
            // A call qualifies when either its cty code is a listed prefix or its country name is
            // a listed country.
            return AcceptedPrefixes.Contains(cty.Cty) || AcceptedCountries.Contains(cty.Country);
        }

        private string GetBearing(CallbookData s)
        {
            float bearing = 0, distance = 0;

            // CalcGeodesic fills distance and bearing through ref, and only the bearing is used;
            // it is formatted with two decimals in the current culture.
            UtilsLatLon.CalcGeodesic(homeLat, homeLon,
                                     s.Lat, s.Lon,
                                     ref distance, ref bearing);

            return bearing.ToString("F2");
        }

        private string FirstWord(string s)
        {
            // Splitting on single spaces turns "John Q" into "John"; a leading space gives an
            // empty first word.
            var da = s.Split(' ');
            return da[0];
        }
        #endregion
    }
}
