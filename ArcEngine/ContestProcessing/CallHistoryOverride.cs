/*
 * Builds a lookup from the first to the third comma-separated field of each line of an override
 * file. LoadOverrides reads the file line by line, skips empty lines and lines starting with '#',
 * and passes the rest to ProcessOverrideLine. Any exception, such as a missing file, is swallowed,
 * which leaves the entries loaded so far.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;

namespace ArcEngine.ContestProcessing
{
    public class CallHistoryOverride
    {
        public readonly Dictionary<string, string> OverrideList;

        public CallHistoryOverride()
        {
            OverrideList = new Dictionary<string, string>();
        }

        public void LoadOverrides(string filePath)
        {
            try
            {
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    var file = new StreamReader(fileStream);
                    var s = file.ReadLine();
                    while (null != s)
                    {
                        if (s.Length > 0)
                        {
                            if (s[0] != '#')
                            {
                                ProcessOverrideLine(s);
                            }
                        }
                        s = file.ReadLine();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void ProcessOverrideLine(string s)
        {
            var parts = s.Split(',');
            // Lines without exactly three fields are ignored, and the middle field is never
            // stored. For example, "A,x,B" maps A to B, and a later line with key A replaces B.
            if (3 == parts.Length)
                if (OverrideList.ContainsKey(parts[0]))
                    OverrideList[parts[0]] = parts[2];
                else
                    OverrideList.Add(parts[0], parts[2]);
        }
    }
}
