using System;

namespace ArcInterfaces.Io
{
    /// <summary>
    /// One connection as the engine sees it: an accepted session of a listener or an outgoing
    /// link. Received lines arrive through OnRxEvent.
    /// </summary>
    public interface IIoClient
    {
        event OnIoClientConnectEventHandler OnConnectEvent;
        event OnIoClientDisconnectEventHandler OnDisconnectEvent;
        event OnIoClientRxEventHandler OnRxEvent;

        IIoDeviceCfg IoCfg { get; set; }

        /// <summary>Remote address as text.</summary>
        string EndPoint { get; }

        bool IsConnected { get; }

        /// <summary>Time the session was opened; DateTime.MinValue once it has closed.</summary>
        DateTime ConnectDts { get; set; }

        /// <summary>Time of the last send, used by the keep-alive sweep.</summary>
        DateTime LastSendDts { get; set; }

        /// <summary>Accepted DX spots per minute slot; slot 59 is the current minute.</summary>
        double[] DxSpotRate { get; }

        /// <summary>Duplicate spots received in the current ten-minute window.</summary>
        int TenMinuteDxDupeCnt { get; set; }

        void Connect();

        /// <summary>Returns false when the text could not be sent.</summary>
        bool Send(string msg);

        void Disconnect();
    }
}
