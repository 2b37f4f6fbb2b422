/*
 * Adapts the migrator's AbstractLogWriter to the shared Logger. Each entry's message and details
 * are forwarded at a matching severity, and the date argument is not passed on.
 */
using System;
using ForeignMigratorCore.Logger;
using psabackupcommon.Logger;

namespace CyteVo
{
    /// <summary>
    /// Logger
    /// </summary>
    public class MigratorLogWriter : AbstractLogWriter
    {
        public MigratorLogWriter(string name)
            : base(name)
        {
        }

        protected override void physicalWrite(LogLevel level, DateTime date, string message, string details)
        {
            // DEBUG and VERBOSE both go to Logger.Debug. Any level not listed also falls back to
            // Debug, so entries with an unknown level are still written.
            switch (level)
            {
                case LogLevel.DEBUG:
                case LogLevel.VERBOSE:
                    Logger.Debug(message, details);
                    break;
                case LogLevel.INFO:
                    Logger.Info(message, details);
                    break;
                case LogLevel.WARNING:
                    Logger.Warning(message, details);
                    break;
                case LogLevel.ERROR:
                    Logger.Error(message, details);
                    break;
                case LogLevel.ADMIN:
                    Logger.Admin(message, details);
                    break;
                default:
                    Logger.Debug(message, details);
                    break;
            }
        }
    }
}
