/*
 * Calls the Win32 SetThreadExecutionState function to keep the system from sleeping. Enable
 * requests SystemRequired together with Continuous, so the request lasts until changed. Disable
 * passes Continuous alone, which clears it. IsActive records only which of the two was called
 * last.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace App;

public static class SleepPrevention
{
    [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState")]
    private static extern ExecutionFlags SetThreadExecutionState(ExecutionFlags flags);

    [Flags]
    private enum ExecutionFlags : uint
    {
        SystemRequired = 1u,
        Continuous = 0x80000000u
    }

    public static bool IsActive { get; private set; }

    public static void Enable()
    {
        IsActive = true;
        SetThreadExecutionState(ExecutionFlags.SystemRequired | ExecutionFlags.Continuous);
    }

    public static void Disable()
    {
        IsActive = false;
        SetThreadExecutionState(ExecutionFlags.Continuous);
    }
}
