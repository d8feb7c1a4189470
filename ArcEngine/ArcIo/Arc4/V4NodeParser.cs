/*
 * Encodes text with a key over a fixed character alphabet, using a table that holds one rotation
 * of the alphabet per shift. The private constructor of the single shared instance builds the rows
 * once. Parse maps each text character through the row picked by the matching key character and
 * cycles through the key as it goes. EncodeOutbound first replaces characters outside the alphabet
 * with '?'. All calls to Parse run under one static lock because Parse keeps its counters in
 * instance fields.
 */
using System;




using System.Reflection;

using log4net;

using ArcShared.ArcUtils;

namespace ArcEngine.ArcIo.Arc4

{
    public sealed class V4NodeParser

    {



        private static readonly ILog _log =

            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);



        private static readonly object _locker = new object();



        private static readonly V4NodeParser Instance = new V4NodeParser();



        /// <summary>
        /// The alphabet: every key character and every text character must occur in it.
        /// </summary>
        private readonly string _matrix = string.Empty;

        private readonly string _mov1 = string.Empty;

        private readonly string _mov2 = string.Empty;

        private int _iLcw = 0;

        private int _iLs2E = 0;

        private readonly int _iLam = 0;

        private string _cWl = string.Empty;

        /// <summary>
        /// Row i is the alphabet rotated left by i places, so row k at column c holds alphabet[(k +
        /// c) mod length].
        /// </summary>
        private readonly string[] _sCryptMatrix = new string[97];



        private V4NodeParser()

        {

            _matrix = "83tSG1hE2jPgiQRqJcTHndu6MeskNp4ODx5WXmo7KrflLUBwyA9CFbvIVYZaz0 $<>/\\!@()[]-.#&*{}';:,?=+~`^|%_";

            _matrix += Convert.ToString('\r');

            _matrix += Convert.ToString('\n');

            _matrix += Convert.ToString('"');

            var j = 0;

            _iLam = _matrix.Length;

            _sCryptMatrix[0] = _matrix;

            // Each new row is the previous row with its first character moved to the end.
            for (var i = 1; i < _iLam; i++)

            {

                _mov1 = _sCryptMatrix[j].Substring(0, 1);

                _mov2 = _sCryptMatrix[j].Substring(1, _iLam - 1);

                _sCryptMatrix[i] = _mov2 + _mov1;

                j++;

            }

        }



        public static V4NodeParser GetInstance

        {

            get

            {

                return Instance;

            }

        }



        public string Parse(string sKey, string sText)

        {



            lock (_locker)

            {

                if (string.IsNullOrEmpty(sKey) || sText == null)

                {

                    return null;

                }



                // A single key or text character outside the alphabet makes the whole call return
                // null, not a partial result.
                foreach (var k in sKey)

                {

                    if (_matrix.IndexOf(k) < 0)

                    {

                        return null;

                    }

                }



                foreach (var c in sText)

                {

                    if (_matrix.IndexOf(c) < 0)

                    {

                        return null;

                    }



                }



                string s1 = sText;

                var cXt = string.Empty;

                try

                {

                    _iLs2E = sText.Length;

                    _iLcw = sKey.Length;

                    var j = 0;

                    for (var i = 0; i < _iLs2E; i++)

                    {

                        var cR = s1.Substring(i, 1);

                        var iLam = _matrix.IndexOf(cR);

                        _cWl = sKey.Substring(j, 1);



                        // Finds the row whose character at the text character's column equals the
                        // key character, then emits that row's first character. With the text
                        // character at alphabet position p and the key character at position q,
                        // the output is alphabet[(q - p) mod length]. For example, p = 5 and q = 2
                        // give the character three places from the end.
                        for (var k = 0; k < _iLam; k++)

                        {

                            if (_sCryptMatrix[k].Substring(iLam, 1) != _cWl)

                                continue;



                            var cOn = _sCryptMatrix[k].Substring(0, 1);

                            cXt += cOn;

                            break;

                        }



                        // j walks the key and wraps to 0 at its end, so a 3-character key is
                        // applied at positions 0, 1, 2, 0, 1 and so on.
                        j++;

                        if (j < _iLcw)

                            continue;

                        j = 0;

                    }

                }

                catch (Exception e)

                {

                    // A failure is logged and then reported as null, the same result as invalid
                    // input.
                    _log.Error(e.Message);

                    return null;

                }



                return cXt;

            }

        }



        /// <summary>
        /// Unlike Parse, unknown text characters become '?', which is itself in the alphabet, so
        /// only the key can still make the result null; empty text yields an empty string.
        /// </summary>
        internal string EncodeOutbound(string key, string text)

        {

            if (text == null)

            {

                return null;

            }



            var s = text;

            var arr = s.ToCharArray();

            for (var i = 0; i < arr.Length; i++)

            {

                var c = arr[i];

                if (_matrix.IndexOf(c) < 0)

                {

                    arr[i] = '?';

                }

            }



            return Parse(key, new string(arr));

        }



    }

}
