/*
 * Lists the kinds of value a configuration key can hold, including three cleardown removal types.
 */
namespace LorlaTro
{
    public enum ConfigKeyType
    {
        STRING,
        INT,
        BOOL,
        MULTISTRING,
        CLEANDOWN_FILE_REMOVE_TYPE,
        CLEANDOWN_HISTORY_REMOVE_TYPE,
        CLEANDOWN_COOKIE_REMOVE_TYPE,
    }
}
