using System;
using System.Diagnostics;

namespace Belnevo.Common.Win;

/// <summary>
/// Members of newer .NET that .NET Framework 4.8 lacks, as C# 14 static extension members, so
/// call sites read the same on both.
/// </summary>
internal static class FrameworkGaps
{
    extension(Math)
    {
        /// <summary>value limited to min..max.</summary>
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }

    extension(Environment)
    {
        /// <summary>Milliseconds from the monotonic high-resolution clock; no 32-bit wrap.</summary>
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);

        /// <summary>Path of the executable that started this process, or null.</summary>
        public static string? ProcessPath
        {
            get { using var p = Process.GetCurrentProcess(); return p.MainModule?.FileName; }
        }
    }
}
