/*
 * Runs a console updater: it prints a header, widens the allowed TLS protocols and asks
 * AppUpdaterManager whether the addon manager is current. If it is not, it shows the local and
 * latest versions and runs the update inside a Spectre.Console progress display. The progress
 * callback maps each reported stage to the bar's label and value, and the final status is kept for
 * error reporting once the display closes. On both paths, an "addon-manager" argument makes it
 * launch "Addon Manager.exe" from the working directory when that file exists.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Spectre.Console;
using System.IO;
using System.Diagnostics;

namespace ValdeNix.ZenmeLioWoWAddonManagerUpdater.Console
{
    internal class App
    {
        /// <summary>
        /// Accessible via public static class
        /// </summary>
        public static App Current { get; private set; }

        /// <summary>
        /// Access start-up arguments passes from `Program.cs`
        /// </summary>
        public string[] PassedArguments { get; }

        #region Construction / Deconstruction
        /// <summary>
        /// Construct app
        /// </summary>
        /// <param name="arguments">Passed arguments from `Program.cs`</param>
        public App(string[] arguments)
        {
            // Current always points at the most recently constructed App, because only the
            // constructor can assign it.
            App.Current = this;
            PassedArguments = arguments;
        }
        #endregion

        /// <summary>
        /// Entry point of the app
        /// </summary>
        public async Task Entry()
        {
            RenderHeader();

            // fix wininet to work with https
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls
                                                  | SecurityProtocolType.Tls11
                                                  | SecurityProtocolType.Tls12
                                                  | SecurityProtocolType.Tls13;

            // When the manager is already current, the method pauses so the message can be read,
            // then returns early and skips the version lookup and the update.
            if (await AppUpdaterManager.IsUpToDate() == true)
            {
                AnsiConsole.WriteLine("Addon Manager is up to date!");
                await Task.Delay(2000);

                // The argument must match "addon-manager" exactly, and the file name is resolved
                // against the working directory.
                if(PassedArguments.Any(x => x == "addon-manager") && File.Exists("Addon Manager.exe"))
                    Process.Start("Addon Manager.exe");

                return;
            }

            // Both versions are shown with three components, for example 1.4.2.
            var localVersion = AppUpdaterManager.GetLocalAddonManagerVersion().ToString(3);
            var latestVersion = await AppUpdaterManager.GetLatestAddonManagerVersion();
            AnsiConsole.MarkupLine($"New update found ([red]{localVersion}[/] -> [green]{latestVersion.ToString(3)}[/])!");

            AnsiConsole.WriteLine($"Preparing to install update...");
            await Task.Delay(2000);
            AnsiConsole.Clear();

            // This is assigned inside the progress callback and read only after StartAsync has
            // completed.
            AppUpdateStatus updateStatus = null;

            await AnsiConsole.Progress()
                .Columns(
                    new ProgressColumn[]
                    {
                        new Spectre.Console.TaskDescriptionColumn(),    // Task description
                        new Spectre.Console.ProgressBarColumn(),        // Progress bar
                        new Spectre.Console.PercentageColumn(),         // Percentage
                        new Spectre.Console.RemainingTimeColumn(),      // Remaining time
                        new Spectre.Console.SpinnerColumn(),            // Spinner
                    })
                .AutoRefresh(true)
                .StartAsync(async progressContext => // Define tasks
                {
                    ProgressTask task = progressContext.AddTask("Preparing update");
                    task.StartTask();

                    // The single progress task is reused for every stage, so the bar restarts with
                    // a new label at each stage. status.Percentage becomes the bar value as-is,
                    // measured against Spectre.Console's default maximum of 100.
                    updateStatus = await AppUpdaterManager.UpdateAddonManager((status) =>
                    {
                        switch (status.Status)
                        {
                            // Stages not listed here, such as Error, leave the bar unchanged.
                            default:
                                break;

                            case AppUpdateStatus.EUpdateStatus.Downloading:
                                task.Description = "[yellow]Downloading update[/]";
                                task.Value = status.Percentage;
                                break;

                            case AppUpdateStatus.EUpdateStatus.Deleting:
                                task.Description = "[yellow]Deleting old files[/]";
                                task.Value = status.Percentage;
                                break;

                            case AppUpdateStatus.EUpdateStatus.Extracting:
                                task.Description = "[yellow]Extracting update[/]";
                                task.Value = status.Percentage;
                                break;

                            // The bar is forced to 100 and stopped, so the display ends full. The
                            // message and the blocking pause run before the progress display
                            // closes.
                            case AppUpdateStatus.EUpdateStatus.Finished:
                                task.Description = "[green]Extraction done[/]";
                                task.Value = 100;
                                task.StopTask();

                                AnsiConsole.MarkupLine("[green]Update successfully completed.[/]");
                                Task.Delay(1500).Wait();
                                break;
                        }
                    });
                }).ConfigureAwait(true);

            // Clears the progress output and redraws the header, so only the outcome remains on
            // screen.
            AnsiConsole.Clear();
            RenderHeader();

            // Markup.Escape stops brackets in the error text from being read as markup. The
            // doubled brackets print a literal "[Error:]".
            if (updateStatus.Status == AppUpdateStatus.EUpdateStatus.Error)
                AnsiConsole.MarkupLine($"[red][[Error:]][/] {Markup.Escape(updateStatus.Error)}");

            // The launch happens whatever the outcome of the update.
            if (PassedArguments.Any(x => x == "addon-manager") && File.Exists("Addon Manager.exe"))
                    Process.Start("Addon Manager.exe");
        }

        /// <summary>
        /// Render the application header
        /// </summary>
        private void RenderHeader()
        {
            AnsiConsole.Write(new Rule("Addon Manager Updater")
            {
                Alignment = Spectre.Console.Justify.Center,
                Style = Style.Parse("deepskyblue1")
            });
        }
    }
}
