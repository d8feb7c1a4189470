using System.Collections.Generic;
using System.Text;

namespace ArcEngine.ArcIo.Arc4
{
    /// <summary>
    /// Reads ARC4 frames "ARn^to^from^length^payload" from received text. The payload is
    /// encoded with the "to" call as key; a frame with length 0 is the link handshake that names
    /// the sending node in "from".
    /// </summary>
    internal static class Arc4Frames
    {
        internal sealed class Frame
        {
            internal string Kind;
            internal string To;
            internal string From;
            internal List<string> Lines = new List<string>();
        }

        /// <summary>
        /// Removes every complete frame from pending and returns them in order; an incomplete
        /// frame stays for the next read. Text that can't start a frame is dropped.
        /// </summary>
        internal static List<Frame> Read(StringBuilder pending)
        {
            var frames = new List<Frame>();
            while (pending.Length > 0)
            {
                var text = pending.ToString();
                var start = text.IndexOf("AR", System.StringComparison.Ordinal);
                if (start < 0)
                {
                    // A lone trailing "A" may be the first half of the next frame.
                    pending.Remove(0, text.EndsWith("A") ? text.Length - 1 : text.Length);
                    break;
                }
                if (start > 0)
                {
                    pending.Remove(0, start);
                    continue;
                }
                var carets = new int[4];
                var position = -1;
                var found = 0;
                for (; found < 4; found++)
                {
                    position = text.IndexOf('^', position + 1);
                    if (position < 0) break;
                    carets[found] = position;
                }
                if (found < 4) break;
                int length;
                if (!int.TryParse(text.Substring(carets[2] + 1, carets[3] - carets[2] - 1), out length) || length < 0)
                {
                    pending.Remove(0, 2);
                    continue;
                }
                var payloadStart = carets[3] + 1;
                if (text.Length < payloadStart + length) break;
                var frame = new Frame
                {
                    Kind = text.Substring(0, carets[0]),
                    To = text.Substring(carets[0] + 1, carets[1] - carets[0] - 1),
                    From = text.Substring(carets[1] + 1, carets[2] - carets[1] - 1)
                };
                if (length > 0)
                {
                    var plain = V4NodeParser.GetInstance.Parse(frame.To, text.Substring(payloadStart, length));
                    if (plain != null)
                        foreach (var line in plain.Split('\n'))
                        {
                            var trimmed = line.TrimEnd('\r');
                            if (trimmed.Length > 0) frame.Lines.Add(trimmed);
                        }
                }
                pending.Remove(0, payloadStart + length);
                frames.Add(frame);
            }
            return frames;
        }
    }
}
