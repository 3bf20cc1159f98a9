/*
 * Enumerations for log message severity and the application's operating mode.
 */
namespace Melletor.Common
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }

    public enum ApplicationMode
    {
        Sweep,
        Event
    }
}
