/*
 * Stand-in library for the Windows host (WMI and the Windows Update agent); the simulated PC's
 * issue fills it. Referenced by the engine only off Windows.
 */
namespace WindowsHost;

internal static class Placeholder { }
