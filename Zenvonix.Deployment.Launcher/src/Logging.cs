/*
 * Builds the launcher's Serilog logger from configuration plus two fixed sinks. Settings come from
 * appsettings.json next to the executing assembly, then an optional environment-specific file,
 * then environment variables, and later sources override earlier ones. The console sink and a
 * per-user rolling file sink share one line template. The configuration is rebuilt each time the
 * property is read, so each GetLogger call sees the current files and variables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using Microsoft.Extensions.Configuration;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Zenvonix.Deployment.Launcher
{
    public static class Logging
    {
        /// <summary>
        /// Configuration files are looked up beside the assembly, not in the process's working
        /// directory.
        /// </summary>
        private static readonly string ConfigDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        /// <summary>
        /// Each line holds an ISO-8601 timestamp, an upper-case three-letter level, the message and
        /// any exception, then the source context and the remaining properties as JSON.
        /// </summary>
        private const string LineTemplate = "[{Timestamp:o} {Level:u3}] {Message:lj}{Exception} ■ {SourceContext} ■ {Properties:j}{NewLine}";

        /// <summary>
        /// ASPNETCORE_ENVIRONMENT wins over DOTNET_ENVIRONMENT. With neither set, the name is
        /// Production, so the file appsettings.Production.json is tried.
        /// </summary>
        private static string EnvironmentName => Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ??
                                                Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") ??
                                                "Production";

        /// <summary>
        /// appsettings.json is required, so building throws if it is missing. The environment file
        /// is optional. Neither file is reloaded on change.
        /// </summary>
        private static IConfiguration Configuration => new ConfigurationBuilder()
            .SetBasePath(System.IO.Directory.GetCurrentDirectory())
            .AddJsonFile(Path.Combine(ConfigDirectory, "appsettings.json"), false, false)
            .AddJsonFile(Path.Combine(ConfigDirectory, $"appsettings.{EnvironmentName}.json"), true)
            .AddEnvironmentVariables()
            .Build();

        public static Logger GetLogger()
        {
            var loggerConfiguration = new LoggerConfiguration()
                .Enrich.FromLogContext()
                .Enrich.WithMachineName()
                .ReadFrom.Configuration(Configuration)
                .WriteTo.Console(restrictedToMinimumLevel: LogEventLevel.Verbose,
                                 outputTemplate: LineTemplate
                    );

            // Log to different log file for each user by adding the Windows username to the log file name
            string userId = WindowsIdentity.GetCurrent().Name;
            var invalidChars = Path.GetInvalidFileNameChars();
            IEnumerable<char> characters = userId.Where(x => invalidChars.Contains(x));
            if (characters.Any())
            {
                foreach (char character in characters)
                {
                    userId = userId.Replace(character, '-');
                }
            }
            // The name ends in a hyphen because Serilog's daily rolling inserts the date just
            // before the extension.
            var fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvonix", "Log", "Launcher", $"Zenvonix.Launcher-{userId}-.log");
            // Each file is capped at 1 GB, a new file starts each day, and only the 14 newest
            // files are kept.
            return loggerConfiguration.WriteTo.File(fileName,
                restrictedToMinimumLevel: LogEventLevel.Verbose,
                outputTemplate: LineTemplate,
                fileSizeLimitBytes: 1024 * 1024 * 1024, // 1 GB
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14)
            .CreateLogger();
        }
    }
}
