using System;

namespace EvteTo.ViewClient.Utilities
{
    /// <summary>
    /// The uFlags of Win32 SetWindowPos that WindowExtensions.MoveTo combines, at their Win32
    /// values.
    /// </summary>
    [Flags]
    public enum SetWindowPos_uFlags : uint
    {
        SWP_NOSIZE = 0x0001,
        SWP_NOZORDER = 0x0004,
        SWP_NOACTIVATE = 0x0010
    }
}
