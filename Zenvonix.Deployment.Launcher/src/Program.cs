/*
 * Starts the launcher. It logs the installed version and location, turns the --devSign flag into
 * an environment variable, and parses the remaining arguments. An unsupported argument shows an
 * error dialog and ends the program. Otherwise it wires the launch services to a LauncherForm and
 * runs it as the main window until it closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using Serilog;
using Serilog.Events;
using Zenvonix.Deployment.Launcher.Infrastructure;

namespace Zenvonix.Deployment.Launcher
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var logAdapter = new LogAdapter(Logging.GetLogger());
            using var process = new ProcessHelper();
            logAdapter.Information($"Launcher version {process.GetAssemblyVersion()} installed in " +
                $"{process.GetLaunchLocationFromRegistry()}.");

            var argsList = args.ToList();
            // The flag is removed before parsing so that TryParseArgs never sees it; the
            // environment variable is set for the whole process.
            if (argsList.Contains("--devSign"))
            {
                Environment.SetEnvironmentVariable("ZENVONIX_CERT_CN", "CN=Dev Code Signing");
                argsList.Remove("--devSign");
                args = argsList.ToArray();
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // On failure the dialog lists the argument that was rejected, and Main returns without
            // creating the launcher form.
            if (!Arguments.TryParseArgs(args, out var arguments, out var unsupportedArgument))
            {
                using (var errorMessageForm = new ErrorMessageForm())
                {
                    errorMessageForm.ShowDialog(Resources.UnsupportedLaunch, new[] {unsupportedArgument}, MessageBoxButtons.OK);
                }
                return;
            }

            var mainForm = CreateLauncherForm(arguments, logAdapter, process);
            Application.Run(mainForm);
            logAdapter.Information("Exiting Launcher process.");
        }

        /// <summary>
        /// The form has to exist before UICallbacks and LaunchManager, which refer to it. Init then
        /// hands it the launcher, which must happen before Load runs, as Launch requires.
        /// </summary>
        private static LauncherForm CreateLauncherForm(Arguments arguments, LogAdapter logger, ProcessHelper processHelper)
        {
            var httpClient = new HttpClient(logger);
            var fileSystem = new FileSystem();
            var zipFactory = new ZipFactory();
            var launcherForm = new LauncherForm();
            var callbacks = new UICallbacks(launcherForm);
            var launcher = LaunchManager.Create(httpClient, fileSystem, zipFactory, processHelper, callbacks, logger, arguments);
            launcherForm.Init(launcher);
            return launcherForm;
        }
    }
}
