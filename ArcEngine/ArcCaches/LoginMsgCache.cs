/*
 * Caches login message text per lower-cased file name. On first request the file under
 * LoginDataRoot is read; lines starting with "#" are dropped, and a {CRLF} marker is appended to
 * each kept line not starting with "login:". The lines are joined into one string. Entries live in
 * a Hashtable guarded by a static lock until RemoveFile evicts them. Errors are logged and yield
 * an empty string.
 */
using System;
using System.Collections;
using System.Reflection;
using System.IO;
using log4net;
using ArcShared;

namespace ArcEngine.ArcCaches
{
    public sealed class LoginMsgCache
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly object _locker = new object();
        private readonly Hashtable _hash;

        public LoginMsgCache()
        {
            _hash = new Hashtable();
        }
        public string GetLoginMsg(string file)
        {
            // Lower-casing makes cache keys case-insensitive, and the lowered name is also the
            // name opened on disk.
            file = file.ToLower();
            try
            {
                lock (_locker)
                {
                    // An empty string from a failed read is cached and is not null, so that file
                    // is not retried until RemoveFile.
                    var val = (string)_hash[file];
                    if (val == null)
                    {
                        val = ReadLoginMsgFile(file);
                        _hash.Add(file, val);
                    }
                    return val;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
            return string.Empty;
        }

        private string ReadLoginMsgFile(string file)
        {
            var val = string.Empty;
            try
            {
                using (var stream = new FileStream(Path.Combine(ArcShared.ArcUtils.ServerDataRuntime.LoginDataRoot, file), FileMode.Open, FileAccess.Read))
                {
                    var sr = new StreamReader(stream);
                    var line = sr.ReadLine();
                    while (line != null)
                    {
                        // Lines starting with "#" are omitted from the message.
                        if (!line.StartsWith("#"))
                        {
                            if (!line.StartsWith("login:"))
                                line += "{CRLF}";
                            val += line;
                        }
                        line = sr.ReadLine();
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
            return val;
        }
        /// <summary>
        /// Evicts the entry so that the next GetLoginMsg rereads the file.
        /// </summary>
        internal void RemoveFile(string file)
        {
            file = file.ToLower();
            lock (_locker)
            {
                _hash.Remove(file);
            }
        }
    }
}
