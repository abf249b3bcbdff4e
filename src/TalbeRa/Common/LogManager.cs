/*
 * Configures NLog once, in the static constructor on first use of the class, with a console rule
 * and a queued file target both starting at Warn. The file target gets its final names, directory
 * and size-based archiving from FileTargetConfigure. GetLog gives callers a Common.Logger tagged
 * with the calling source file name, and SetLogLevel rewrites every rule's levels or suspends
 * logging at run time.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;
using Path = System.IO.Path;

namespace TalbeRa.Common
{
    internal static class LogManager
    {
        private static readonly Layout FileTargetJsonLogLayout;

        static LogManager()
        {
            FileTargetJsonLogLayout = new JsonLayout
            {
                Attributes =
                {
                    new JsonAttribute("time", "${longdate}"),
                    new JsonAttribute("level", "${level:upperCase=true}"),
                    new JsonAttribute("source", "${logger}"),
                    new JsonAttribute("message", "${message}")
                    {
                        EscapeUnicode = false,
                        IncludeEmptyValue = true
                    }
                }
            };

            var defaultLogLevel = LogLevel.Warn;

            var logConfig = new LoggingConfiguration();

            // console
            {
                var target = new ConsoleTarget();
                logConfig.AddTarget("console", target);
                var rule = new LoggingRule("*", defaultLogLevel, target);
                logConfig.LoggingRules.Add(rule);
            }

            // file
            {
                var logDir = Environment.CurrentDirectory;
                
                {
                    // FileTargetConfigure runs after this initializer and sets FileName and
                    // ArchiveFileName again, so its directory and names replace the ones set here.
                    var target = new FileTarget
                    {
                        FileName = Path.Combine(logDir, "talbera.log.txt"),
                        ArchiveFileName = Path.Combine(logDir, "talbera.log.${date:format=yyyyMMdd}.{#}.txt"),
                        ArchiveOldFileOnStartup = true,
                        ArchiveEvery = FileArchivePeriod.Day,
                        Encoding = Encoding.UTF8
                    };

                    FileTargetConfigure(ref target);

                    // Writes go through a queue of up to 1000 entries; when it is full, logging
                    // calls block instead of dropping messages.
                    var qTarget = new AsyncTargetWrapper(target)
                    {
                        QueueLimit = 1000,
                        OverflowAction = AsyncTargetWrapperOverflowAction.Block,
                    };
                    logConfig.AddTarget("file", qTarget);
                    var rule = new LoggingRule("*", defaultLogLevel, target);
                    logConfig.LoggingRules.Add(rule);
                }
            }

            global::NLog.LogManager.Configuration = logConfig;
            // Loggers created before this point pick up the new configuration only through this
            // call.
            global::NLog.LogManager.ReconfigExistingLoggers();
        }

        public static void FileTargetConfigure(ref FileTarget src)
        {
            if (src == null)
                throw new ArgumentNullException(nameof(src));

            // The directory comes from GaltaVo.AppSettings.LogDirectory, and CreateDirs lets NLog
            // create it when missing.
            src.FileName = Path.Combine(GaltaVo.AppSettings.LogDirectory, "galtavo.log.txt");
            src.ArchiveFileName = Path.Combine(GaltaVo.AppSettings.LogDirectory, "galtavo.log.${date:format=yyyyMMdd}.{#}.txt");
            src.ArchiveNumbering = "Sequence";
            src.ArchiveSuffixFormat = ".{0}";
            src.CreateDirs = true;
            src.MaxArchiveFiles = 10;
            // Files roll over above 5 MiB (1024 * 1024 * 5 = 5,242,880 bytes), with
            // sequence-numbered archives and at most 10 kept.
            src.ArchiveAboveSize = 1024 * 1024 * 5;
        }

        public static Logger GetLog([CallerFilePath] string callerFilePath = "")
        {
            string tag = callerFilePath;
            // Only backslash separators are stripped: C:\src\Foo.cs becomes the tag Foo.cs, while
            // a path with forward slashes stays whole.
            if (tag.Contains("\\"))
            {
                tag = tag.Substring(tag.LastIndexOf("\\", StringComparison.CurrentCultureIgnoreCase) + 1);
            }
            return new Logger(global::NLog.LogManager.GetLogger(tag));
        }

        public static NLog.Logger GetTaggedLog(string tag)
        {
            return global::NLog.LogManager.GetLogger(tag);
        }

        public static void SetLogLevel(LogLevel level)
        {
            if (level == LogLevel.Off)
            {
                // The IsLoggingEnabled guard keeps SuspendLogging from stacking on repeated Off
                // calls, so one later ResumeLogging re-enables output.
                if (global::NLog.LogManager.IsLoggingEnabled())
                {
                    global::NLog.LogManager.SuspendLogging();
                }
            }
            else
            {
                if (global::NLog.LogManager.IsLoggingEnabled() == false)
                {
                    global::NLog.LogManager.ResumeLogging();
                }

                var orderedNamedList = new[]
                {
                    LogLevel.Trace,
                    LogLevel.Debug,
                    LogLevel.Info,
                    LogLevel.Warn,
                    LogLevel.Error,
                    LogLevel.Fatal
                };

                foreach (var rule in global::NLog.LogManager.Configuration.LoggingRules)
                {
                    // Levels below the given one are turned off, then those from it upward on.
                    rule.DisableLoggingForLevels(LogLevel.Trace, LogLevel.Fatal);
                    // Ordinal indexes orderedNamedList from Trace at 0 to Fatal at 5; for Info,
                    // ordinal 2, the loop turns on Info, Warn, Error and Fatal.
                    for (int i = level.Ordinal; i <= LogLevel.Fatal.Ordinal; i++)
                    {
                        rule.EnableLoggingForLevel(orderedNamedList[i]);
                    }
                }
            }

            // Applies both the suspend or resume and the changed rule levels to loggers that
            // already exist.
            global::NLog.LogManager.ReconfigExistingLoggers();           
        }

        public static void Flush()
        {
            // Writes out entries still waiting in the async file queue.
            global::NLog.LogManager.Flush();
        }
    }
}
