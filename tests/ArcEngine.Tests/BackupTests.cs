/*
 * Sets up, for each test, a fresh legacy instance in its own temp folder, writes Motd.txt as
 * "before", captures a ZIP backup of it and then rewrites the file as "after". Each test then
 * restores or recovers, and reads Motd.txt to see which state survived. The class shares the
 * "ServerDataRuntime" collection, so xUnit does not run it in parallel with other tests that point
 * the static ServerDataRuntime at their own folders.
 */
using System;
using System.IO;
using System.Threading;
using ArcEngine.ArcDatabase;
using ArcEngine.ArcServerConfig;
using ArcShared.ArcUtils;
using Xunit;

namespace ArcEngine.Tests
{
    /// <summary>
    /// Instance backup as the main window joins it: Create/Capture to a ZIP, Restore after a
    /// change, and the restore journal that Program.Main rolls back with Recover at the next start.
    /// </summary>
    [Collection("ServerDataRuntime")]
    public class BackupTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own root and its own
        /// backup.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "arc-backup-" + Guid.NewGuid().ToString("N"));
        private readonly string archive;
        private readonly ServerDataPaths paths;
        /// <summary>
        /// The backup is bound to this identity. The refusal test keeps the same call and draws a
        /// new Guid, so only the Id differs.
        /// </summary>
        private readonly ServerIdentity identity = new ServerIdentity { Call = "W1AW", Id = Guid.NewGuid() };
        private readonly string motd;

        public BackupTests()
        {
            Directory.CreateDirectory(root);
            // The archive sits in a sibling "-out" folder, outside the instance root. Dispose
            // deletes that folder too.
            archive = Path.Combine(root + "-out", "node.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(archive));
            paths = ServerDataPaths.Legacy(root, "W1AW");
            // The runtime is pointed at this root before the configuration is created, so that the
            // calls below work inside this test's folder.
            ServerDataRuntime.Configure(paths);
            ArcServerCfg.CreateInitialConfiguration(ArcServerCfg.ConfigPath, identity);
            var cfg = ArcServerCfg.Init("W1AW");
            FreshDatabaseCreation.EnsureMissing(cfg.Configuration.DbConnect, cfg.Configuration.LocalDbConnect, paths.InstanceRoot);
            motd = Path.Combine(paths.SetupDataRoot, "Motd.txt");
            Directory.CreateDirectory(paths.SetupDataRoot);
            File.WriteAllText(motd, "before");
            var user = InstanceBackup.DatabasePath(cfg.Configuration.LocalDbConnect, paths);
            var history = InstanceBackup.DatabasePath(cfg.Configuration.DbConnect, paths);
            // The capture callback copies both databases into the stage. The last argument throws
            // progress text away.
            InstanceBackup.Create(paths, identity, archive, false, (stage, manifest, token) => InstanceBackup.Capture(paths, manifest, stage, user, history, token), CancellationToken.None, text => { });
            // The file changes only after the backup, so "before" can only come back from the
            // archive.
            File.WriteAllText(motd, "after");
        }

        public void Dispose()
        {
            // The ".ARC6-maintenance" sibling is removed as well, since the restore may leave
            // files beside the root.
            foreach (var folder in new[] { root, root + "-out", root + ".ARC6-maintenance" })
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        [Fact]
        public void RestoreUndoesAChangeMadeAfterTheBackup()
        {
            // Restore returns the folder where it kept the replaced state, and that folder must
            // exist. Recover then returns false, because a restore that completed leaves nothing
            // to roll back.
            var retained = InstanceBackup.Restore(paths, identity, archive);
            Assert.Equal("before", File.ReadAllText(motd));
            Assert.True(Directory.Exists(retained));
            Assert.False(InstanceBackup.Recover(paths));
        }

        [Fact]
        public void RestoreForAnotherIdentityIsRefused()
        {
            // The refused restore must not touch the instance, so the text written after the
            // backup remains.
            Assert.Throws<InvalidDataException>(() => InstanceBackup.Restore(paths, new ServerIdentity { Call = "W1AW", Id = Guid.NewGuid() }, archive));
            Assert.Equal("after", File.ReadAllText(motd));
        }

        [Fact]
        public void AnInterruptedRestoreIsRolledBackAtTheNextStart()
        {
            // A database sidecar appearing mid-restore makes the in-process rollback refuse, so the
            // journal stays behind as after a crash; backups are refused until Recover has run.
            var sidecar = Path.Combine(paths.DatabaseRoot, "ArClusterLocalDb.sqlite-wal");
            // The hook runs during the restore. It creates the sidecar and then throws, which
            // leaves the restore unfinished.
            Assert.ThrowsAny<IOException>(() => InstanceBackup.Restore(paths, identity, archive, index =>
            {
                File.WriteAllText(sidecar, "");
                throw new IOException("interrupted");
            }));
            // While the journal remains, RequireNoRestore throws and new backups are blocked.
            Assert.Throws<IOException>(() => InstanceBackup.RequireNoRestore(paths));
            // The sidecar is deleted first, so that Recover is able to roll back.
            File.Delete(sidecar);
            // Recover returns true when it rolls back a journal. The rollback brings back the
            // pre-restore "after" text.
            Assert.True(InstanceBackup.Recover(paths));
            Assert.Equal("after", File.ReadAllText(motd));
            // Once the journal is cleared, this no longer throws.
            InstanceBackup.RequireNoRestore(paths);
        }
    }
}
