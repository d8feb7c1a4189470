using System;
using System.IO;

namespace ArcShared.MaintenanceUpdates
{
    /// <summary>
    /// Puts a finished candidate file in place of a data file in one step, after it has passed
    /// its check, so readers never see a half-written file. The candidate is moved, so it no
    /// longer exists afterwards.
    /// </summary>
    public static class DatasetFileActivation
    {
        /// <summary>
        /// Returns false when the check refuses the candidate or it is missing; an exception from
        /// the check propagates.
        /// </summary>
        public static bool Activate(string candidate, string target, Func<string, bool> validate)
        {
            return ActivateWithBackup(candidate, target, validate, null);
        }

        /// <summary>
        /// As Activate, and keeps the file it replaces at backup (replacing an older backup).
        /// </summary>
        public static bool ActivateWithBackup(string candidate, string target, Func<string, bool> validate, string backup)
        {
            if (!File.Exists(candidate)) return false;
            if (validate != null && !validate(candidate)) return false;
            var directory = Path.GetDirectoryName(Path.GetFullPath(target));
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            if (File.Exists(target))
            {
                if (backup != null && File.Exists(backup)) File.Delete(backup);
                File.Replace(candidate, target, backup, true);
            }
            else
            {
                File.Move(candidate, target);
            }
            return true;
        }
    }
}
