/*
 * Tests for how ServerDataBinding.ResolveInstallation decides where an installation's data lives.
 * Every test builds a fresh root holding Install and ProgramData folders, and Dispose removes it.
 * WriteRecord writes the binding record under Install and the owner record under the instance
 * folder. The paths returned are compared with what the three cases expect: no records, matching
 * records, and records whose migration ids differ.
 */
using System;
using System.IO;
using ArcShared.ArcUtils;
using Xunit;

namespace ArcShared.Tests
{
    public class ServerDataBindingTests : IDisposable
    {
        /// <summary>
        /// The root is a new GUID-named temporary folder for each test instance, so tests never
        /// share files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "arc-binding-" + Guid.NewGuid().ToString("N"));
        private string Install => Path.Combine(root, "Install");
        private string ProgramData => Path.Combine(root, "ProgramData");

        public ServerDataBindingTests()
        {
            Directory.CreateDirectory(Install);
            Directory.CreateDirectory(ProgramData);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Both record kinds share one shape: a version attribute of 1, instance id, install root
        /// and migration id in GUID D format. Only the element name differs.
        /// </summary>
        private static void WriteRecord(string path, string element, string id, string installRoot, Guid migration)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "<" + element + " version=\"1\" instanceId=\"" + id + "\" installRoot=\"" + installRoot + "\" migrationId=\"" + migration.ToString("D") + "\" />");
        }

        [Fact]
        public void LegacyFolderWithoutBindingKeepsDataInTheInstallRoot()
        {
            // With no binding file under Install, resolution falls back to the legacy layout.
            ServerDataPaths paths = ServerDataBinding.ResolveInstallation(Install, ProgramData);

            Assert.False(paths.UsesProgramData);
            Assert.Equal(Install, paths.InstanceRoot);
            // In the legacy layout, configuration lives in Install's Cfg folder and setup data in
            // Cfg's Setup folder.
            Assert.Equal(Path.Combine(Install, "Cfg"), paths.ConfigRoot);
            Assert.Equal(Path.Combine(Install, "Cfg", "Setup"), paths.SetupDataRoot);
        }

        [Fact]
        public void BoundInstallationResolvesToItsProgramDataInstance()
        {
            Guid migration = Guid.NewGuid();
            // The binding and the owner record agree on instance id, install root and migration
            // id. That agreement is what lets the ProgramData instance be chosen.
            WriteRecord(Path.Combine(Install, ServerDataBinding.BindingFileName), "Arc6DataBinding", "W1AW", Install, migration);
            // The instance folder is expected under ProgramData's AR-Cluster Instances folder,
            // named by the instance id.
            string instance = Path.Combine(ProgramData, "AR-Cluster", "Instances", "W1AW");
            WriteRecord(Path.Combine(instance, ServerDataBinding.OwnerFileName), "Arc6DataOwner", "W1AW", Install, migration);

            ServerDataPaths paths = ServerDataBinding.ResolveInstallation(Install, ProgramData);

            Assert.True(paths.UsesProgramData);
            Assert.Equal("W1AW", paths.InstanceId);
            Assert.Equal(instance, paths.InstanceRoot);
            Assert.Equal(Path.Combine(instance, "Database"), paths.DatabaseRoot);
        }

        [Fact]
        public void OwnerRecordOfAnotherMigrationIsRefused()
        {
            // Each record gets its own fresh GUID, so the migration ids cannot match, and
            // resolution must throw.
            WriteRecord(Path.Combine(Install, ServerDataBinding.BindingFileName), "Arc6DataBinding", "W1AW", Install, Guid.NewGuid());
            string instance = Path.Combine(ProgramData, "AR-Cluster", "Instances", "W1AW");
            WriteRecord(Path.Combine(instance, ServerDataBinding.OwnerFileName), "Arc6DataOwner", "W1AW", Install, Guid.NewGuid());

            Assert.Throws<InvalidDataException>(() => ServerDataBinding.ResolveInstallation(Install, ProgramData));
        }
    }
}
