/*
 * Adapts a Serilog logger to the launcher's ILogger. It also keeps an in-memory copy of each
 * message that passes the Serilog logger's level check, prefixed with a local timestamp and a
 * three-letter level tag. Loggers made through ForContext share the same message collection, so
 * GetTroubleshootingLogs on any of them returns the lines from all of them.
 */
using System;
using System.Collections.Generic;
using Serilog;
using Serilog.Events;

namespace Zenvonix.Deployment.Launcher
{
    public class LogAdapter : ILogger
    {
        private readonly Serilog.ILogger log;
        private readonly ICollection<string> messages;

        public LogAdapter(Serilog.ILogger log, ICollection<string> messages = null)
        {
            this.log = log;
            // Without a collection, the adapter starts its own list. Passing one in lets several
            // adapters add to the same list.
            this.messages = messages ?? new List<string>();
        }

        public void Error(string message)
        {
            log.Error(message);
            if (log.IsEnabled(LogEventLevel.Error))
            {
                // The "s" format gives local time as yyyy-MM-ddTHH:mm:ss, so the lines sort by
                // time as text. The line is only stored when Serilog would also accept the Error
                // level.
                messages.Add($"{DateTime.Now:s}|ERR|{message}");
            }
        }

        public void Warning(string message)
        {
            log.Warning(message);
            if (log.IsEnabled(LogEventLevel.Warning))
            {
                messages.Add($"{DateTime.Now:s}|WRN|{message}");
            }
        }

        public void Information(string message)
        {
            log.Information(message);
            if (log.IsEnabled(LogEventLevel.Information))
            {
                messages.Add($"{DateTime.Now:s}|INF|{message}");
            }
        }

        public void Verbose(string message)
        {
            log.Verbose(message);
            if (log.IsEnabled(LogEventLevel.Verbose))
            {
                messages.Add($"{DateTime.Now:s}|VRB|{message}");
            }
        }

        public void Debug(string message)
        {
            log.Debug(message);
            if (log.IsEnabled(LogEventLevel.Debug))
            {
                messages.Add($"{DateTime.Now:s}|DBG|{message}");
            }
        }

        public ILogger ForContext(string propertyName, object value)
        {
            // The new adapter gets the enriched Serilog logger but keeps the same message
            // collection.
            return new LogAdapter(log.ForContext(propertyName, value), messages);
        }

        public ILogger ForContext<TSource>()
        {
            return new LogAdapter(log.ForContext<TSource>(), messages);
        }

        public IReadOnlyCollection<string> GetTroubleshootingLogs()
        {
            // Returns a copy, so later logging does not change the returned list and callers
            // cannot alter the stored messages through it.
            return new List<string>(messages);
        }
    }
}
