namespace EllaNo.Core.Enums;

/// <summary>
/// Logger.cs compares the numbers: a message is written when its level is at most the logger's level.
/// </summary>
public enum LogLevels
{
    Fatal = 0,
    Error = 1,
    Exceptions = 2,
    Warning = 3,
    Information = 4,
    Debug = 5,
}
