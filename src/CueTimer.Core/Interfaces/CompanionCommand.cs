/*
 * Immutable command holding an action name and an optional parameter that defaults to empty.
 */
namespace CueTimer.Core.Interfaces;

public sealed record CompanionCommand(
    string Action,
    string Parameter = ""
);
