/*
 * Tests run the updater against a local release server over HTTP, inside a temporary install
 * folder made the working folder. xUnit builds a new instance for each test, so every test gets
 * fresh release and install folders, a server on port 5081 and the release URL pointed at it;
 * Dispose restores the folder and closes the server. Publish adds a versioned archive, and the
 * server serves the highest version as the latest release.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace ValdeNix.ZenmeLioWoWAddonManagerUpdater.Console
{
    // One class, so that the tests which change the working folder run one at a time.
    public class UpdaterTests : IDisposable
    {
        private readonly string releases = Directory.CreateTempSubdirectory().FullName;
        private readonly string installed = Directory.CreateTempSubdirectory().FullName;
        private readonly string previousFolder = Directory.GetCurrentDirectory();
        private readonly HttpListener server;

        public UpdaterTests()
        {
            server = ReleaseServer.Start(releases, "http://127.0.0.1:5081/");
            // The variable is process-wide, so every test in this class reads releases from this
            // server.
            Environment.SetEnvironmentVariable("ADDON_MANAGER_RELEASE_URL", "http://127.0.0.1:5081/releases/latest");
            // The test assembly has file version 1.2.3.0.
            File.Copy(typeof(UpdaterTests).Assembly.Location, Path.Combine(installed, "Addon Manager.exe"));
            // The updater uses relative paths, so this folder is where it reads, deletes and
            // extracts files.
            Directory.SetCurrentDirectory(installed);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previousFolder);
            // Closing the listener ends the server's background loop, which then exits quietly.
            server.Close();
        }

        /// <summary>
        /// Publish a release whose archive holds `Addon Manager.exe`, a script that leaves a marker when started
        /// </summary>
        private void Publish(string version)
        {
            using var archive = ZipFile.Open(Path.Combine(releases, $"AddonManager-{version}.zip"), ZipArchiveMode.Create);
            var entry = archive.CreateEntry("Addon Manager.exe");
            entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
            using var writer = new StreamWriter(entry.Open());
            writer.Write("#!/bin/sh\ntouch started\n");
        }

        [Fact]
        public async Task UpToDateWhenInstalledIsAtLeastTheLatestRelease()
        {
            Publish("1.2.3");
            Assert.True(await AppUpdaterManager.IsUpToDate());

            Publish("1.2.4");
            Assert.False(await AppUpdaterManager.IsUpToDate());
        }

        [Fact]
        public async Task EntryInstallsTheNewReleaseAndStartsIt()
        {
            Publish("1.3.0");

            await new App(new[] { "addon-manager" }).Entry();

            // Polls up to 50 times at 100 ms, giving the marker about five seconds to appear.
            for (var i = 0; i < 50 && !File.Exists("started"); i++)
                await Task.Delay(100);
            Assert.True(File.Exists("started"));
        }

        [Fact]
        public async Task UpdateReportsEachStageAndFailsOnABrokenArchiveBeforeDeleting()
        {
            Publish("1.3.0");
            var stages = new List<AppUpdateStatus.EUpdateStatus>();

            var result = await AppUpdaterManager.UpdateAddonManager(status => stages.Add(status.Status));

            Assert.Equal(AppUpdateStatus.EUpdateStatus.Finished, result.Status);
            // Distinct keeps first occurrences in order, so this also checks the stage order.
            Assert.Equal(new[] { AppUpdateStatus.EUpdateStatus.Downloading, AppUpdateStatus.EUpdateStatus.Deleting,
                AppUpdateStatus.EUpdateStatus.Extracting, AppUpdateStatus.EUpdateStatus.Finished }, stages.Distinct());

            // 1.4.0 becomes the latest release, and opening it as an archive throws before any
            // file is deleted.
            File.WriteAllText(Path.Combine(releases, "AddonManager-1.4.0.zip"), "not an archive");
            var installedBytes = File.ReadAllBytes("Addon Manager.exe");

            result = await AppUpdaterManager.UpdateAddonManager(status => { });

            Assert.Equal(AppUpdateStatus.EUpdateStatus.Error, result.Status);
            Assert.NotEmpty(result.Error);
            Assert.Equal(installedBytes, File.ReadAllBytes("Addon Manager.exe"));
        }
    }
}
