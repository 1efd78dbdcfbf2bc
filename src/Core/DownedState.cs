/*
 * Possible outcomes of a downed player's countdown, starting at WaitingForHelp.
 */
namespace LastChance.Core;

public enum DownedState
{
    WaitingForHelp = 0,
    Revived = 1,
    Expired = 2,
    GaveUp = 3
}
