using System.Text;

namespace ArcShared.ArcIo.Telnet
{
    /// <summary>
    /// Removes telnet command sequences (IAC ...) from received bytes and turns each CR, CR LF
    /// or CR NUL into a single LF. Options are not negotiated; requests are dropped unanswered.
    /// Keeps its state between reads, so a sequence split over two reads is still removed.
    /// </summary>
    internal sealed class TelnetFilter
    {
        private const byte Iac = 255;
        private const byte Sb = 250;
        private const byte Se = 240;
        private const byte Will = 251;
        private const byte Dont = 254;

        private enum State { Data, Command, Option, SubNegotiation, SubNegotiationIac }

        private State _state = State.Data;
        private bool _afterCr;

        internal string Filter(byte[] buffer, int count)
        {
            var text = new StringBuilder(count);
            for (var i = 0; i < count; i++)
            {
                var b = buffer[i];
                switch (_state)
                {
                    case State.Data:
                        if (b == Iac) { _state = State.Command; break; }
                        if (b == 0) break;
                        if (b == '\r') { text.Append('\n'); _afterCr = true; break; }
                        if (b == '\n' && _afterCr) { _afterCr = false; break; }
                        _afterCr = false;
                        text.Append((char)b);
                        break;
                    case State.Command:
                        if (b == Iac) { text.Append((char)Iac); _afterCr = false; _state = State.Data; }
                        else if (b >= Will && b <= Dont) _state = State.Option;
                        else if (b == Sb) _state = State.SubNegotiation;
                        else _state = State.Data;
                        break;
                    case State.Option:
                        _state = State.Data;
                        break;
                    case State.SubNegotiation:
                        if (b == Iac) _state = State.SubNegotiationIac;
                        break;
                    case State.SubNegotiationIac:
                        _state = b == Se ? State.Data : State.SubNegotiation;
                        break;
                }
            }
            return text.ToString();
        }
    }
}
