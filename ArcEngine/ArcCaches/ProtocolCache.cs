/*
 * Counts commands whose four-character prefix begins with PC or AR, keeping per prefix how many
 * arrived and their total length in characters.
 */
using System.Collections.Generic;

namespace ArcEngine.ArcCaches
{
    public sealed class ProtocolCache
    {
        private readonly Dictionary<string, long> _protocolCount;
        private readonly Dictionary<string, long> _protocolBytes; 
        
        public ProtocolCache()
        {
            _protocolCount = new Dictionary<string, long>();
            _protocolBytes = new Dictionary<string, long>();
        }

        public void Update(string cmd)
        {
            // A command shorter than four characters makes Substring throw. Example: a
            // 40-character command starting PC11 adds 1 to the PC11 count and 40 to its byte
            // total.
            var protCmd = cmd.Substring(0, 4);
            long bytes = cmd.Length;

            if (protCmd.StartsWith("PC") || protCmd.StartsWith("AR"))
            {
                long count;
                if (_protocolCount.TryGetValue(protCmd, out count))
                {
                    _protocolCount[protCmd] = count + 1;
               }
                else
                {
                    _protocolCount.Add(protCmd, 1);
                }

                long bytesOld;
                if (_protocolBytes.TryGetValue(protCmd, out bytesOld))
                {
                    _protocolBytes[protCmd] = bytesOld + bytes;
                }
                else
                {
                    _protocolBytes.Add(protCmd, bytes);
                }
            }
        }
    }
}
