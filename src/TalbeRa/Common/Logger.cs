/*
 * Wraps an NLog logger and passes each message template and its arguments on unchanged, so
 * formatting follows NLog's rules. Only the Debug, Info, Warn and Error levels are exposed.
 */
using NLog.Config;
using NLog.Targets;

namespace TalbeRa.Common
{
    internal class Logger
    {
        private readonly NLog.Logger log;

        public Logger(NLog.Logger log)
        {
            this.log = log;
        }

        public void Debug(string text, params object[] args)
        {
            log.Debug(text, args);
        }

        public void Info(string text, params object[] args)
        {
            log.Info(text, args);
        }

        public void Warn(string text, params object[] args)
        {
            log.Warn(text, args);
        }

        public void Error(string text, params object[] args)
        {
            log.Error(text, args);
        }
    }
}
