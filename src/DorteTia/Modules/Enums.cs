/*
 * Protection modes numbered 0 to 3 and five explicitly numbered status levels.
 */
namespace DorteTia.Modules;

public enum ProtectionMode
{
    Default = 0,
    Safe = 1,
    Hard = 2,
    Ultra = 3
}

public enum StatusLevel
{
    Neutral = 0,
    Busy = 1,
    Ok = 2,
    Warning = 3,
    Error = 4
}
