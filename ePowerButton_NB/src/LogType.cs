/*
 * Severity levels for ePowerButton_NB log entries; each is written as an upper-case tag.
 */
namespace ePowerButton_NB
{
    public enum LogType
    {
        Info,
        Warning,
        Error
    }
}
