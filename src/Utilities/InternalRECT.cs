/*
 * Four 32-bit edges in sequential layout, so the struct's memory matches a Win32 RECT for interop.
 */
using System;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using EvteTo.ViewClient.Models;
using System.Windows.Threading;
using EvteTo.ViewClient.Properties;

namespace EvteTo.ViewClient.Utilities
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct InternalRECT
    {
        public Int32 left;
        public Int32 top;
        public Int32 right;
        public Int32 bottom;
    }
    
}
