/*
 * Immutable result of a repair step: a level, a message and a reboot flag, built through three
 * factories; Failed never sets the reboot flag, so it stays false.
 */
namespace DorteTia;

internal sealed class RepairOutcome
{
    public RepairLevel Level { get; init; }
    public string Message { get; init; } = "";
    public bool RebootRequired { get; init; }

    public static RepairOutcome Ok(string message, bool reboot = false) =>
        new() { Level = RepairLevel.Ok, Message = message, RebootRequired = reboot };

    public static RepairOutcome Warning(string message, bool reboot = false) =>
        new() { Level = RepairLevel.Warning, Message = message, RebootRequired = reboot };

    public static RepairOutcome Failed(string message) =>
        new() { Level = RepairLevel.Failed, Message = message };
}
