/*
 * Sends text to an Arc4 peer as one framed message. A newline is appended, the text is encoded
 * with the peer's call as the key, and the result is wrapped as AR1^call^alias^length^payload
 * before it goes out as ASCII bytes.
 */
using System;
using System.Text;
using ArcCallbookExt;
using ArcShared.ArcIo.Tcp;

namespace ArcEngine.ArcIo.Arc4
{
    public sealed class Arc4ServerClient : TcpServerClient
    {
        /// <summary>
        /// Returns the connecting call for the socket.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public string ToCall { get; set; }

        public override bool Send(string msg)
        {
            // Without a connecting call there is no key, so nothing is sent, yet the call still
            // reports success.
            if (ToCall != null)
            {
                LastSendDts = DateTime.UtcNow;
                msg += "\n";
                string sFinal = "AR1^" + ToCall + "^" + ObjectManager.Instance.Alias + "^";
                // encode with the connecting call as key
                string sEncode = V4NodeParser.GetInstance.EncodeOutbound(ToCall, msg);
                // Null comes back when the key is empty, the key holds a character outside the
                // encoder's alphabet, or encoding throws; the frame is then dropped.
                if (sEncode == null) return false;
                // The length field counts the characters of the encoded payload, so a 12-character
                // payload is framed as ...^12^ followed by the payload.
                sFinal += sEncode.Length + "^" + sEncode;

                var bytes = Encoding.ASCII.GetBytes(sFinal);
                return HostTcpServer.Send(Socket, bytes);
            }
            return true;
        }
    }
}
