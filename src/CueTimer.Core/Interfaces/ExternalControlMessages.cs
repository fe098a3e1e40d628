/*
 * Carries external control input: an API action with string parameters, or an OSC address with
 * untyped arguments, both empty by default.
 */
namespace CueTimer.Core.Interfaces;

public class ApiCommand
{
    public string Action { get; init; } = string.Empty;
    public Dictionary<string, string> Parameters { get; init; } = new();
}

public class OscMessage
{
    public string Address { get; init; } = string.Empty;
    public object[] Arguments { get; init; } = Array.Empty<object>();
}
