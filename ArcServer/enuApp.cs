/*
 * Declares sequential-layout structs for window-placement data passed to native code, and the mode
 * enums used by the forms.
 */
using System.Runtime.InteropServices;
using System;

namespace ArcServer
{
    /// <summary>
    /// Sequential layout keeps the fields in this order with no reordering, as native code expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NativeWindowPlacement
    {
        public int Length;
        public int Flags;
        public int ShowCommand;
        public PlacementPoint MinPosition;
        public PlacementPoint MaxPosition;
        public PlacementRect NormalPosition;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PlacementPoint
    { public int X; public int Y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct PlacementRect
    { public int Left; public int Top; public int Right; public int Bottom; }
}

namespace ArcServer.ArcForms
{
    internal enum NetworkDiagnosticKind
    {
        Ping,
        TraceAddresses,
        TraceNames
    }

    internal enum NetworkMapMode
    {
        LocalNeighborhood,
        SimplifiedNetwork,
        AllLinks
    }

    internal enum GarbageCollectionMode
    {
        /// <summary>
        /// The explicit values keep the two modes fixed at 0 and 1.
        /// </summary>
        Workstation = 0,
        Server = 1
    }
}
