/*
 * Carries one node message through handling: the connection it came from, the received and
 * outgoing parts, and the session generation captured at creation. It also holds PC9x routing
 * values and flags that let the DX receipt and rejection counters each move at most once, and only
 * while the captured session is still the connection's current one.
 */
using System;
using ArcEngine.ArcObjs;
using ArcInterfaces.Io;
using ArcEngine.ArcCmds.Dx;

namespace ArcEngine.ArcCmds;

public sealed class NodeUserCmd
{
    /// <summary>
    /// Holds the Io on which the receipt was counted, so a later rejection is charged to that same
    /// Io even if Requester.Io changes meanwhile.
    /// </summary>
    private IIoClient dxReceiptIo;
    private bool dxReceiptCounted;
    private bool dxRejectionCounted;
    internal ArcConnect Requester { get; set; }

    /// <summary>Session generation captured when this node command was created.</summary>
    internal long PcxxSessionVersion { get; private set; }

    internal long PcxxQueuedAt { get; set; }

    internal int PcxxQueuedCharacters { get; set; }
    internal DateTime ReceivedUtc { get; private set; }
    internal bool DxHistoryWarningLogged { get; set; }
    internal string Pc9xWire { get; set; }
    internal string Pc9xLegacyWire { get; set; }
    internal string Pc9xSpotterIp { get; set; }
    internal Pc11SpotData Pc11SpotData { get; set; }
    internal string Pc9xTarget { get; set; }
    internal bool Pc9xLocalOnly { get; set; }

    internal void CountDxReceipt()
    {
        // Each of these checks silently skips counting: already counted, no requester or Io, or a
        // session that has moved on.
        if (dxReceiptCounted || Requester == null || Requester.Io == null || !Requester.IsCurrentPcxxSession(PcxxSessionVersion))
        {
            return;
        }

        dxReceiptIo = Requester.Io;
        dxReceiptIo.DxSpotRate[59]++;
        dxReceiptCounted = true;
    }

    internal void CountDxRejection()
    {
        if (dxRejectionCounted || Requester == null || !Requester.IsCurrentPcxxSession(PcxxSessionVersion))
        {
            return;
        }

        // Falls back to the current Io when no receipt was counted. If both are null, nothing is
        // counted and the flag stays clear.
        IIoClient io = dxReceiptIo ?? Requester?.Io;
        if (io == null)
        {
            return;
        }

        io.TenMinuteDxDupeCnt++;
        dxRejectionCounted = true;
    }

    public RxNodeUserCmd Rx { get; set; }
    public TxNodeUserCmd Tx { get; set; }
    /// <summary>
    /// Returns "(unknown)" unless the call is non-empty and passes callsign validation.
    /// </summary>
    internal string RequesterCallForLog =>
        Requester?.Call is { Length: > 0 } c && ArcShared.ArcUtils.UtilsCallsign.IsValidCallOrTelnetUserCall(c) ? c : "(unknown)";

    internal NodeUserCmd(ArcConnect requester)
    {
        Requester = requester;
        ReceivedUtc = DateTime.UtcNow;
        // With a null requester the generation is -1.
        PcxxSessionVersion = requester?.PcxxSessionVersion ?? -1;
        Rx = new RxNodeUserCmd();
        Tx = new TxNodeUserCmd();
    }

    public void Send(string msg)
    {
    }

    public void Send(string msg, bool addId)
    {
        if (addId)
        {
            msg += ArcShared.ArcUtils.UtilsString.GetArcId(Requester.Call, Requester.Om.ThisNode.Call);
        }
    }
}
