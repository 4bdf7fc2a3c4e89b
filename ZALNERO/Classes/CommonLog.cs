/*
 * Implements ILog by sending each level to its own named NLog logger. The constructor first loads
 * NLog.config from the folder of the executing assembly. Setting LogManager.Configuration is
 * global, so each new instance reloads the configuration for the whole process.
 */
using ZALNERO.Interfaces;
using NLog;
using NLog.Config;
using System;
using System.IO;
using System.Reflection;

namespace ZALNERO.Classes
{
    public class CommonLog : ILog
    {
        public CommonLog()
        {
            string configFile = "NLog.config";
            // CodeBase is a URI, so its path is unescaped before the directory is taken; for
            // example, a space encoded as %20 becomes a space again.
            UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);

            configFile = Path.Combine(Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path)), configFile);
            LogManager.Configuration = new XmlLoggingConfiguration(configFile);
            // Each logger name must be matched by a rule in NLog.config for its messages to be
            // written anywhere.
            _errors = LogManager.GetLogger("errors");
            _warnings = LogManager.GetLogger("warnings");
            _info = LogManager.GetLogger("information");
            _debug = LogManager.GetLogger("debug");
            _trace = LogManager.GetLogger("trace");
        }

        private readonly NLog.ILogger _errors;
        private readonly NLog.ILogger _warnings;
        private readonly NLog.ILogger _info;
        private readonly NLog.ILogger _debug;
        private readonly NLog.ILogger _trace;

        void ILog.Debug(string message)
        {
            _debug.Debug(message);
        }

        void ILog.Error(string message)
        {
            _errors.Error(message);
        }

        void ILog.Information(string message)
        {
            _info.Info(message);
        }

        /// <summary>
        /// Prefixes the text with the Guid, producing lines shaped like "id: &lt;guid&gt; -
        /// message".
        /// </summary>
        void ILog.Trace(Guid id, string message)
        {
            _trace.Trace($"id: {id.ToString()} - {message}");
        }

        void ILog.Trace(string message)
        {
            _trace.Trace(message);
        }
        void ILog.Warning(string message)
        {
            _warnings.Warn(message);
        }
    }
}
