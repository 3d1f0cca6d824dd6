/*
 * Writes leveled, timestamped log lines to a per-component, per-area file under the common
 * application data folder, and echoes each line to the console while the static debugging flag is
 * set. Each public Log method takes the instance lock, drops the entry if the configured level
 * ranks below the entry's level, and formats it through FormatLogEntry. It then rotates the file
 * through CheckLogFileStatus and appends the line. The generic Log and IsEnabled members route
 * ILogger calls into the same per-level methods, so all output shares one path and one lock.
 */
using EllaNo.Core.Enums;
using EllaNo.Core.Interfaces;
using System.Runtime.CompilerServices;

namespace EllaNo.Core
{
    /// <summary>
    /// One instance owns one log file, chosen at construction by SetLogFileName; the lock and
    /// backup counter are per instance.
    /// </summary>
    public class Logger : ILogger   // : ILogger
    {
        /// <summary>
        /// 20 * 1024 * 1024 = 20,971,520 bytes; a file must be strictly larger than this before
        /// CheckLogFileStatus rotates it.
        /// </summary>
        private const long LOG_SIZE_LIMIT = 20 * 1024 * 1024; // 20 MB

        /// <summary>
        /// Guards the level check, formatting, rotation and append so that concurrent callers on
        /// this instance cannot interleave writes or race on the file move.
        /// </summary>
        private object _loggerLock;

        /// <summary>
        /// Chooses the _prevN suffix for the next backup; it only advances after a successful move
        /// and wraps within 0 to 4, so at most five backups exist per log file.
        /// </summary>
        private int _backupCounter = 0;

        private const string _logDefaultFolder = "logs";

        /// <summary>
        /// Static and always true here, so every written entry is also printed to the console
        /// before it is appended.
        /// </summary>
        private static bool _debugging = true;

        /// <summary>
        /// Built with a literal backslash rather than Path.Combine, so the separator is the Windows
        /// one regardless of platform.
        /// </summary>
        private static string _dataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\ExchangeConnectorUtility";

        /// <summary>
        /// An entry is written only when this level compares greater than or equal to the entry's
        /// level, so Debug (the constructor default) lets every level through by that comparison.
        /// </summary>
        public LogLevels LogLevel { get; set; }

        /// <summary>
        /// Only a file name; LogLocation adds the folder on each access.
        /// </summary>
        private string _logFileName;

        /// <summary>
        /// With LogAppArea.Other falling to the default branch of SetLogFileName, this writes to
        /// "Service-all.log".
        /// </summary>
        public Logger()
        {
            LogLevel = LogLevels.Debug;
            SetLogFileName(LogAppComponent.Service, LogAppArea.Other);
            _loggerLock = new object();
        }

        /// <summary>
        /// For example, LogAppComponent.UI with LogAppArea.Auth gives "UI-Auth.log".
        /// </summary>
        public Logger(LogAppComponent appComponent, LogAppArea appArea)
        {
            LogLevel = LogLevels.Debug;
            SetLogFileName(appComponent, appArea);
            _loggerLock = new object();
        }

        /// <summary>
        /// Recomputed on every read, and each log call reads it several times, so the directory
        /// check runs repeatedly; a result looks like
        /// &lt;CommonApplicationData&gt;\ExchangeConnectorUtility\logs\UI-Auth.log.
        /// </summary>
        public string LogLocation
        {
            get
            {
                string logPath = Path.Combine(_dataFolderPath, _logDefaultFolder, _logFileName);

                string logDirectory = Path.GetDirectoryName(logPath);

                // Ensure the logging directory exists
                if (!Directory.Exists(logDirectory))
                {
                    // A failure to create the directory is swallowed here; the later append then
                    // throws and is caught by the calling log method, which prints the error to
                    // the console.
                    try
                    {
                        Directory.CreateDirectory(logDirectory);
                    }
                    catch (Exception)
                    {
                    }

                }

                return logPath;
            }
        }

        /// <summary>
        /// Maps the two enums to "component-area.log"; any component other than UI or Both becomes
        /// "Service", and any area not listed becomes "all". Calling it later redirects subsequent
        /// entries to the new file without moving existing output.
        /// </summary>
        public void SetLogFileName(LogAppComponent component, LogAppArea appArea)
        {
            // Component
            string componentName = string.Empty;
            switch (component)
            {
                case LogAppComponent.UI:
                    componentName = "UI";
                    break;
                case LogAppComponent.Both:
                    componentName = "All";
                    break;
                default: //LogAppComponent.Service:
                    componentName = "Service";
                    break;
            }

            // App Area
            string areaName = string.Empty;
            switch (appArea)
            {
                case LogAppArea.Auth:
                    areaName = "Auth";
                    break;
                case LogAppArea.MailConfig:
                    areaName = "MailConfig";
                    break;
                case LogAppArea.MailServer:
                    areaName = "MailServer";
                    break;
                case LogAppArea.PrinterComm:
                    areaName = "PrinterComm";
                    break;
                case LogAppArea.BackendComm:
                    areaName = "BackendComm";
                    break;
                case LogAppArea.Users:
                    areaName = "Users";
                    break;
                case LogAppArea.Testing:
                    areaName = "Testing";
                    break;
                default:
                    areaName = "all";
                    break;
            }

            // For example, Both with MailServer yields "All-MailServer.log".
            _logFileName = componentName + "-" + areaName + ".log";
        }

        /// <summary>
        /// Same effect as setting LogLevel; the next log call sees it, because the level is read
        /// inside the lock.
        /// </summary>
        public void SetLoggingLevel(LogLevels newLevel)
        {
            LogLevel = newLevel;
        }

        /// <summary>
        /// The caller attributes let the compiler fill in the calling member and line, which
        /// FormatLogEntry prints; callers should not pass these arguments themselves.
        /// </summary>
        public void LogFatal(string message, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = "")
        {
            lock (_loggerLock)
            {
                // Checked inside the lock, so a level change made during a write applies from the
                // next entry.
                if (LogLevel < LogLevels.Fatal)
                {
                    return;
                }

                try
                {
                    string logText = FormatLogEntry(message, memberName, lineNumber, filePath, LogLevels.Fatal);

                    // Because LogLocation always combines a non-empty folder with the file name,
                    // the file branch is the one taken in practice.
                    if (!string.IsNullOrEmpty(LogLocation))
                    {
                        if (_debugging)
                        {
                            Console.WriteLine(logText);
                        }

                        // Rotation runs before the append so that the entry lands in a fresh file
                        // once the size limit was crossed; File.AppendAllText creates the file if
                        // the move removed it.
                        CheckLogFileStatus();

                        // Append the log entry to the log file
                        File.AppendAllText(LogLocation, logText + Environment.NewLine);
                    }
                    else
                    {
                        // This fatal variant prints the bare message, not the formatted line with
                        // tag and timestamp.
                        Console.WriteLine(message);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from formatting, rotation or writing is printed and swallowed,
                    // so logging never throws to the caller.
                    Console.WriteLine(ex.Message + " " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Written at the Exceptions level, tagged "[EXCEPTION]"; otherwise the same flow as
        /// LogFatal.
        /// </summary>
        public void LogException(string message, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = "")
        {
            lock (_loggerLock)
            {
                if (LogLevel < LogLevels.Exceptions)
                {
                    return;
                }

                try
                {
                    string logText = FormatLogEntry(message, memberName, lineNumber, filePath, LogLevels.Exceptions);

                    if (!string.IsNullOrEmpty(LogLocation))
                    {
                        if (_debugging)
                        {
                            Console.WriteLine(logText);
                        }

                        CheckLogFileStatus();

                        // Append the log entry to the log file
                        File.AppendAllText(LogLocation, logText + Environment.NewLine);
                    }
                    else
                    {
                        Console.WriteLine(logText);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message + " " + ex.StackTrace);
                }

            }
        }

        public void LogException(Exception ex, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = "")
        {
            lock (_loggerLock)
            {
                if (LogLevel < LogLevels.Exceptions)
                {
                    return;
                }

                try
                {
                    // Flattens the exception into one string: its type name, message and stack
                    // trace separated by spaces; inner exceptions are not walked.
                    string message = $"{ex.GetType()} {ex.Message} {ex.StackTrace}";

                    string logText = FormatLogEntry(message, memberName, lineNumber, filePath, LogLevels.Exceptions);

                    if (!string.IsNullOrEmpty(LogLocation))
                    {
                        if (_debugging)
                        {
                            Console.WriteLine(logText);
                        }

                        CheckLogFileStatus();

                        // Append the log entry to the log file
                        File.AppendAllText(LogLocation, logText + Environment.NewLine);
                    }
                    else
                    {
                        Console.WriteLine(logText);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message + " " + e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Lowest-priority entry, tagged "[DEBUG]"; dropped whenever LogLevel ranks below Debug.
        /// </summary>
        public void LogDebug(string message, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = "")
        {
            lock (_loggerLock)
            {
                if (LogLevel < LogLevels.Debug)
                {
                    return;
                }

                try
                {
                    string logText = FormatLogEntry(message, memberName, lineNumber, filePath, LogLevels.Debug);

                    if (!string.IsNullOrEmpty(LogLocation))
                    {
                        if (_debugging)
                        {
                            Console.WriteLine(logText);
                        }

                        CheckLogFileStatus();

                        // Append the log entry to the log file
                        File.AppendAllText(LogLocation, logText + Environment.NewLine);
                    }
                    else
                    {
                        Console.WriteLine(logText);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message + " " + ex.StackTrace);
                }

            }
        }

        /// <summary>
        /// Same flattening as the exception overload of LogException, but filtered and tagged at
        /// the Debug level.
        /// </summary>
        public void LogDebug(Exception ex, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = "")
        {
            lock (_loggerLock)
            {
                if (LogLevel < LogLevels.Debug)
                {
                    return;
                }

                try
                {
                    string message = $"{ex.GetType()} {ex.Message} {ex.StackTrace}";

                    string logText = FormatLogEntry(message, memberName, lineNumber, filePath, LogLevels.Debug);

                    if (!string.IsNullOrEmpty(LogLocation))
                    {
                        if (_debugging)
                        {
                            Console.WriteLine(logText);
                        }

                        CheckLogFileStatus();

                        // Append the log entry to the log file
                        File.AppendAllText(LogLocation, logText + Environment.NewLine);
                    }
                    else
                    {
                        Console.WriteLine(logText);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message + " " + e.StackTrace);
                }

            }
        }

        /// <summary>
        /// Same flow as the other levels, tagged "[INFO]".
        /// </summary>
        public void LogInformation(string message, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = "")
        {
            lock (_loggerLock)
            {
                if (LogLevel < LogLevels.Information)
                {
                    return;
                }

                try
                {
                    string logText = FormatLogEntry(message, memberName, lineNumber, filePath, LogLevels.Information);

                    if (!string.IsNullOrEmpty(LogLocation))
                    {
                        if (_debugging)
                        {
                            Console.WriteLine(logText);
                        }

                        CheckLogFileStatus();

                        // Append the log entry to the log file
                        File.AppendAllText(LogLocation, logText + Environment.NewLine);
                    }
                    else
                    {
                        Console.WriteLine(logText);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message + " " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Same flow as the other levels, tagged "[WARNING]".
        /// </summary>
        public void LogWarning(string message, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = "")
        {
            lock (_loggerLock)
            {
                if (LogLevel < LogLevels.Warning)
                {
                    return;
                }

                try
                {
                    string logText = FormatLogEntry(message, memberName, lineNumber, filePath, LogLevels.Warning);

                    if (!string.IsNullOrEmpty(LogLocation))
                    {
                        if (_debugging)
                        {
                            Console.WriteLine(logText);
                        }

                        CheckLogFileStatus();

                        // Append the log entry to the log file
                        File.AppendAllText(LogLocation, logText + Environment.NewLine);
                    }
                    else
                    {
                        Console.WriteLine(logText);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message + " " + ex.StackTrace);
                }

            }
        }

        /// <summary>
        /// Same flow as the other levels, tagged "[ERROR]".
        /// </summary>
        public void LogError(string message, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = "")
        {
            lock (_loggerLock)
            {
                if (LogLevel < LogLevels.Error)
                {
                    return;
                }

                try
                {
                    string logText = FormatLogEntry(message, memberName, lineNumber, filePath, LogLevels.Error);

                    if (!string.IsNullOrEmpty(LogLocation))
                    {
                        if (_debugging)
                        {
                            Console.WriteLine(logText);
                        }

                        CheckLogFileStatus();

                        // Append the log entry to the log file
                        File.AppendAllText(LogLocation, logText + Environment.NewLine);
                    }
                    else
                    {
                        Console.WriteLine(logText);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message + " " + ex.StackTrace);
                }

            }
        }

        private string FormatLogEntry(string message, string memberName = "", int lineNumber = 0, string filePath = "", LogLevels level = LogLevels.Debug)
        {
            string entry = LogEntryTag(level) + " ";

            // Add timestamp
            entry += DateTime.Now.ToString("MMM d HH:mm:ss");

            // Add the method name and line number if they are provided
            if (!string.IsNullOrEmpty(memberName))
            {
                entry += " " + memberName;
            }

            // The ":line" part is added only for a positive line number; the caller attribute
            // supplies zero only when no line is known.
            if (lineNumber > 0)
            {
                entry += ":" + lineNumber;
            }

            entry += " ";

            // Add the actual log message
            entry += message;

            return entry;
        }

        /// <summary>
        /// Gives the bracketed tag for each known level; an unlisted value gets "INFO" without
        /// brackets.
        /// </summary>
        private string LogEntryTag(LogLevels logLevel)
        {
            switch (logLevel)
            {
                case LogLevels.Fatal:
                    return "[FATAL]";
                case LogLevels.Error:
                    return "[ERROR]";
                case LogLevels.Exceptions:
                    return "[EXCEPTION]";
                case LogLevels.Warning:
                    return "[WARNING]";
                case LogLevels.Information:
                    return "[INFO]";
                case LogLevels.Debug:
                    return "[DEBUG]";
                default:
                    return "INFO";
            }
        }

        /// <summary>
        /// Rotates by renaming the current file to name_prevN.log in the same folder, so the next
        /// append starts an empty file with the original name.
        /// </summary>
        private void CheckLogFileStatus()
        {
            if (!string.IsNullOrEmpty(LogLocation) && File.Exists(LogLocation))
            {
                FileInfo currentLogFile = new FileInfo(LogLocation);

                // Only a file already larger than the limit is rotated, so the file can exceed 20
                // MB by up to one entry before the next call moves it.
                if (currentLogFile.Length > LOG_SIZE_LIMIT)
                {
                    // The file is too large, we need to restart the log

                    // We need to make sure we aren't locked out from the log file, try a set number of times
                    int count = 0;
                    string directoryName = Path.GetDirectoryName(LogLocation);
                    string currentFileName = Path.GetFileNameWithoutExtension(LogLocation);

                    string newFileName = string.Empty;
                    // The do-while runs its body first and then tests count++ < 5, giving up to
                    // six rename attempts (count 0 through 5) when the file stays locked.
                    do
                    {
                        try
                        {
                            // Make sure the backup file doesn't exist, this is our simple wrap around mechanism
                            newFileName = $"{directoryName}\\{currentFileName}_prev{_backupCounter}.log";

                            // File.Move fails if the target exists, so an old backup with the same
                            // suffix is deleted first; with the counter at 4 the next suffixes are
                            // prev4, then prev0, overwriting the oldest slot.
                            if (File.Exists(newFileName))
                            {
                                File.Delete(newFileName);
                            }

                            // Now move the file to the backup location
                            File.Move(LogLocation, newFileName);

                            // increment the backup counter
                            _backupCounter = (_backupCounter + 1) % 5;
                        }
                        catch (Exception)
                        {

                        }

                        // Success is judged by the original file being gone rather than by the
                        // move call, so an attempt that threw but left no file still ends the
                        // loop.
                        if (!File.Exists(LogLocation))
                        {
                            break;
                        }
                    } while (count++ < 5);
                }
            }
        }

        // Implementing ILogger
        public void Log<TState>(LogLevels logLevel, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // The formatter runs outside the lock; the exception argument reaches the output only
            // if the formatter includes it in the returned text.
            string message = formatter(state, exception);
            switch (logLevel)
            {
                // These calls come from this method, so the caller attributes record "Log" and the
                // line of the call here, not the external caller's location.
                case LogLevels.Fatal:
                    LogFatal(message);
                    break;
                case LogLevels.Error:
                    LogError(message);
                    break;
                case LogLevels.Exceptions:
                    LogException(message);
                    break;
                case LogLevels.Warning:
                    LogWarning(message);
                    break;
                case LogLevels.Information:
                    LogInformation(message);
                    break;
                case LogLevels.Debug:
                    LogDebug(message);
                    break;
                // Unrecognised levels are written as debug entries and so are subject to the Debug
                // filter.
                default:
                    LogDebug(message);
                    break;
            }
        }

        /// <summary>
        /// Uses the same comparison as the per-level filters: true exactly when an entry at
        /// logLevel would be written.
        /// </summary>
        public bool IsEnabled(LogLevels logLevel)
        {
            return logLevel <= LogLevel;
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            return null;
        }
    }
}
