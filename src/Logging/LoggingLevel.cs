/*
 * The log levels; LoggingManager writes the level's name as each entry's trace category.
 */
namespace TORBETOR.Logging
{
    public enum LoggingLevel
    {
        DEBUG,
        ERROR
    }
}
