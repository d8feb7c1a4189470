/*
 * Tests the rules that back the server's windows without showing any UI. SetupWindowPreference
 * fits and recentres rectangles, HealthDockPreference clamps sizes and decides pinning, and the
 * two preference classes write and read separate XML files. ConnectionEditDraft lets edits go to a
 * copy until they are accepted, StartupPortCheck reports unusable ports, and LogFilterStatus reads
 * a log4net repository. Each test uses its own temp folder, listener or log repository, so no
 * state is shared between cases.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ArcServer;
using ArcServer.ArcForms;
using ArcShared;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Filter;
using log4net.Repository.Hierarchy;
using Xunit;

namespace ArcServer.Tests
{
    /// <summary>The non-UI rules the server's windows rest on: placement, preference files,
    /// connection drafts, the port check and the log filter status.</summary>
    public sealed class ScreenRulesTests
    {
        /// <summary>
        /// Work area 1920x1040, minimum 300x200. Row one: 1800 + 400 passes 1920, so x becomes 1920
        /// - 400 = 1520. Row two: the size is raised to the minimum and the position moved to 0,0.
        /// Row three: the size is capped to the work area at 0,0.
        /// </summary>
        [Theory]
        [InlineData(1800, 100, 400, 300, 1520, 100, 400, 300)]   // past the right edge: moved inside
        [InlineData(-50, -40, 100, 100, 0, 0, 300, 200)]         // below the minimum and off the top-left
        [InlineData(10, 10, 2500, 1200, 0, 0, 1920, 1040)]       // larger than the work area: capped
        public void SetupWindowFitKeepsTheWindowInsideTheWorkArea(int x, int y, int w, int h, int ex, int ey, int ew, int eh)
        {
            var fitted = SetupWindowPreference.Fit(new Rectangle(x, y, w, h), new Rectangle(0, 0, 1920, 1040), new Size(300, 200));
            Assert.Equal(new Rectangle(ex, ey, ew, eh), fitted);
        }

        [Fact]
        public void SetupWindowOffEveryScreenIsCentredOnThePrimary()
        {
            // The second screen lies to the right of the primary.
            var screens = new[] { new Rectangle(0, 0, 1920, 1040), new Rectangle(1920, 0, 1280, 1000) };
            var onSecond = new Rectangle(2000, 100, 800, 600);
            Assert.Equal(onSecond, SetupWindowPreference.PrimaryFallback(onSecond, screens, screens[0]));
            // A rectangle on no screen keeps its size and is centred: (1920 - 800) / 2 = 560 and
            // (1040 - 600) / 2 = 220.
            Assert.Equal(new Rectangle(560, 220, 800, 600), SetupWindowPreference.PrimaryFallback(new Rectangle(5000, 3000, 800, 600), screens, screens[0]));
        }

        /// <summary>
        /// Row one is raised to 160 and row two is capped at 600 for 900 available. In row four the
        /// cap for 180 available gives 120, which wins over the 160 minimum.
        /// </summary>
        [Theory]
        [InlineData(100, 900, 160)]
        [InlineData(800, 900, 600)]
        [InlineData(300, 900, 300)]
        [InlineData(100, 180, 120)]
        public void HealthDockFitClampsThePanelSize(int requested, int available, int expected)
        {
            Assert.Equal(expected, HealthDockPreference.Fit(requested, available));
        }

        /// <summary>
        /// Only version 1 with a plain dock side, a positive width and Pinned set counts as pinned.
        /// The DockBottom row has Pinned false, so its result does not depend on the side.
        /// </summary>
        [Theory]
        [InlineData(1, "DockRight", 300, 200, true, true)]
        [InlineData(1, "DockRightAutoHide", 300, 200, true, false)]
        [InlineData(1, "DockLeft", 0, 200, true, false)]
        [InlineData(1, "DockBottom", 300, 200, false, false)]
        [InlineData(2, "DockTop", 300, 200, true, false)]
        public void HealthDockIsPinnedOnlyForAValidDockSide(int version, string side, int width, int height, bool pinned, bool expected)
        {
            var preference = new HealthDockPreference { Version = version, Side = side, Width = width, Height = height, Pinned = pinned };
            Assert.Equal(expected, preference.IsPinned);
        }

        [Fact]
        public void PreferenceFilesRoundTripAndRefuseEachOthersFile()
        {
            // A unique temp folder per run, deleted in finally.
            var folder = Path.Combine(Path.GetTempPath(), "arcserver-tests-" + Guid.NewGuid().ToString("N"));
            try
            {
                var exit = Path.Combine(folder, "placement.exit.xml");
                var tray = Path.Combine(folder, "placement.tray.xml");
                // With no files present, exit confirmation reads true and the tray preference
                // reads null.
                Assert.True(ExitConfirmationPreference.Read(exit));
                Assert.Null(TrayPreference.Read(tray));
                ExitConfirmationPreference.Write(exit, false);
                TrayPreference.Write(tray, true);
                // A second write replaces the first value in place.
                TrayPreference.Write(tray, false);
                Assert.False(ExitConfirmationPreference.Read(exit));
                Assert.False(TrayPreference.Read(tray));
                // Each reader rejects the other's file with InvalidDataException, so the two
                // formats can be told apart by their content.
                Assert.Throws<InvalidDataException>(() => ExitConfirmationPreference.Read(tray));
                Assert.Throws<InvalidDataException>(() => TrayPreference.Read(exit));
                // The writes leave exactly the two preference files and nothing else.
                Assert.Equal(2, Directory.GetFiles(folder).Length);
            }
            finally
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ConnectionDraftEditsACopyAndKeepsTheOriginalUnlessAccepted()
        {
            var live = new List<ServerIoCfg> { new ServerIoCfg { Description = "Telnet Users", Port = 7373 } };
            // The draft works on a copy: changing and adding entries leaves the live list
            // untouched, while copied entries keep their Id.
            var draft = new ConnectionEditDraft(typeof(List<ServerIoCfg>), live);
            var working = (List<ServerIoCfg>)draft.Working;
            working[0].Port = 26373;
            working.Add(new ServerIoCfg { Description = "Added" });
            Assert.Equal(7373, live[0].Port);
            Assert.Single(live);
            Assert.Equal(live[0].Id, working[0].Id);

            var context = new ConnectionDraftContext(null, null, draft);
            // The context allows changes while the draft is open; after Complete(false) returns
            // the live list, it refuses them.
            Assert.True(context.OnComponentChanging());
            Assert.Same(live, draft.Complete(false, working));
            Assert.False(context.OnComponentChanging());
            Assert.Same(working, new ConnectionEditDraft(typeof(List<ServerIoCfg>), live).Complete(true, working));
            // A null live list gives an empty working list.
            Assert.Empty((List<ServerIoCfg>)new ConnectionEditDraft(typeof(List<ServerIoCfg>), null).Working);
        }

        [Fact]
        public void StartupPortCheckNamesAPortInUseOrOutOfRange()
        {
            var holder = new TcpListener(IPAddress.Loopback, 0);
            holder.Start();
            try
            {
                var busy = ((IPEndPoint)holder.LocalEndpoint).Port;
                Assert.Null(StartupPortCheck.FindProblem(null));
                // A null list and port 0 both give no problem, so 0 is skipped.
                Assert.Null(StartupPortCheck.FindProblem(new[] { 0 }));
                Assert.Contains("TCP port 70000 is not a valid port number", StartupPortCheck.FindProblem(new[] { 70000 }));
                // Port 0 is skipped and the listener's port is reported as in use.
                Assert.Contains("TCP port " + busy + " is already in use", StartupPortCheck.FindProblem(new[] { 0, busy }));
            }
            finally
            {
                holder.Stop();
            }
        }

        [Theory]
        [InlineData("unconfigured", "logging is not configured")]
        [InlineData("allowed", "INFO messages allowed by level filters")]
        [InlineData("root", "INFO messages blocked by logging filters (root level WARN)")]
        [InlineData("appender", "INFO messages blocked by logging filters (appender threshold ERROR)")]
        [InlineData("filter", "INFO messages blocked by logging filters (LevelRangeFilter)")]
        [InlineData("accepted", "INFO messages allowed by level filters")]
        public void LogFilterStatusAppliesLevelsAndFiltersInOrder(string setup, string expected)
        {
            // A fresh repository per case keeps one row's configuration out of the next.
            var repository = (Hierarchy)log4net.LogManager.CreateRepository("arcserver-tests-" + Guid.NewGuid().ToString("N"));
            var appender = new MemoryAppender { Name = "RollingLogFileAppender" };
            if (setup == "appender") appender.Threshold = Level.Error;
            // An earlier filter that accepts decides before a later one that would deny.
            if (setup == "accepted") appender.AddFilter(new LoggerMatchFilter { LoggerToMatch = "ArcEngine", AcceptOnMatch = true });
            if (setup == "filter" || setup == "accepted") appender.AddFilter(new LevelRangeFilter { LevelMin = Level.Warn });
            appender.ActivateOptions();
            // The "unconfigured" row skips configuration, which is what gives the "not configured"
            // status.
            if (setup != "unconfigured") BasicConfigurator.Configure(repository, appender);
            // The root level is lowered after configuration, so it is the root level that blocks
            // INFO.
            if (setup == "root") repository.Root.Level = Level.Warn;
            Assert.Equal(expected, LogFilterStatus.Read(repository));
        }
    }
}
