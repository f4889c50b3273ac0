using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace ValdeNix.ZenmeLioWoWAddonManagerUpdater.Console
{
    internal static class AppUpdaterManager
    {
        /// <summary>
        /// Client for the release host, which asks for a User-Agent
        /// </summary>
        private static readonly HttpClient Client = new HttpClient
        {
            DefaultRequestHeaders = { { "User-Agent", "AddonManagerUpdater" } }
        };

        /// <summary>
        /// File version of `Addon Manager.exe` in the working folder, 0.0.0.0 when it is absent
        /// </summary>
        public static Version GetLocalAddonManagerVersion()
        {
            if (!File.Exists("Addon Manager.exe"))
                return new Version(0, 0, 0, 0);

            var info = FileVersionInfo.GetVersionInfo(Path.GetFullPath("Addon Manager.exe"));
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }

        /// <summary>
        /// Version of the latest published release
        /// </summary>
        public static async Task<Version> GetLatestAddonManagerVersion()
        {
            var release = await GetLatestRelease();
            return Version.Parse(release.GetProperty("tag_name").GetString().TrimStart('v'));
        }

        /// <summary>
        /// Whether the installed version is at least the latest release
        /// </summary>
        public static async Task<bool> IsUpToDate()
        {
            return GetLocalAddonManagerVersion() >= await GetLatestAddonManagerVersion();
        }

        /// <summary>
        /// Download the latest release's archive, delete the files it replaces and extract it into the
        /// working folder; every stage and a failure are passed to the callback and the last is returned
        /// </summary>
        /// <param name="onStatus">Called with each status</param>
        public static async Task<AppUpdateStatus> UpdateAddonManager(Action<AppUpdateStatus> onStatus)
        {
            void Report(AppUpdateStatus.EUpdateStatus stage, double percentage) =>
                onStatus(new AppUpdateStatus { Status = stage, Percentage = percentage });

            var archivePath = Path.GetTempFileName();
            AppUpdateStatus status;
            try
            {
                var release = await GetLatestRelease();
                var url = release.GetProperty("assets")[0].GetProperty("browser_download_url").GetString();
                using (var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    var length = response.Content.Headers.ContentLength;
                    using var download = await response.Content.ReadAsStreamAsync();
                    using var file = File.Create(archivePath);
                    var buffer = new byte[81920];
                    long received = 0;
                    int read;
                    while ((read = await download.ReadAsync(buffer)) > 0)
                    {
                        await file.WriteAsync(buffer.AsMemory(0, read));
                        received += read;
                        Report(AppUpdateStatus.EUpdateStatus.Downloading, received * 100.0 / (length ?? received));
                    }
                }

                // Opening the archive reads its directory, so a broken archive fails before anything is deleted.
                using (var archive = ZipFile.OpenRead(archivePath))
                {
                    var entries = archive.Entries;
                    for (var i = 0; i < entries.Count; i++)
                    {
                        if (File.Exists(entries[i].FullName))
                            File.Delete(entries[i].FullName);
                        Report(AppUpdateStatus.EUpdateStatus.Deleting, (i + 1) * 100.0 / entries.Count);
                    }

                    for (var i = 0; i < entries.Count; i++)
                    {
                        var path = Path.GetFullPath(entries[i].FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        if (entries[i].Name != "")
                            entries[i].ExtractToFile(path, true);
                        Report(AppUpdateStatus.EUpdateStatus.Extracting, (i + 1) * 100.0 / entries.Count);
                    }
                }

                status = new AppUpdateStatus { Status = AppUpdateStatus.EUpdateStatus.Finished, Percentage = 100 };
            }
            catch (Exception exception)
            {
                status = new AppUpdateStatus { Status = AppUpdateStatus.EUpdateStatus.Error, Error = exception.Message };
            }
            finally
            {
                File.Delete(archivePath);
            }

            onStatus(status);
            return status;
        }

        /// <summary>
        /// The latest release as the release host describes it; its URL is the setting
        /// `ADDON_MANAGER_RELEASE_URL`, by default the stand-in on this machine
        /// </summary>
        private static async Task<JsonElement> GetLatestRelease()
        {
            var url = Environment.GetEnvironmentVariable("ADDON_MANAGER_RELEASE_URL")
                      ?? "http://127.0.0.1:5080/releases/latest";
            return JsonSerializer.Deserialize<JsonElement>(await Client.GetStringAsync(url));
        }
    }
}
