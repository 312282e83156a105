/*
 * Immutable positional record of operating system identity and build numbers.
 */
namespace Tweaker.Windows.Scanning;

public sealed record OsInfo(
    string   ProductName,
    string   DisplayVersion,
    int      Build,
    int      Ubr,
    string   Edition,
    bool     IsWin11);
