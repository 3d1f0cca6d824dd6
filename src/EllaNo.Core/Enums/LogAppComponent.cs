namespace EllaNo.Core.Enums;

public enum LogAppComponent
{
    Service,
    UI,
    Both,
    IPC,
}
