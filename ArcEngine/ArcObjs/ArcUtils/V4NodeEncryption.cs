/*
 * Substitutes each character of a text using a repeating key and a table of rotated copies of a
 * fixed alphabet, built once in the static constructor and shared as a single instance through
 * GetInstance.
 */
using System;
using log4net;

namespace ArcEngine.ArcObjs.ArcUtils
{
    internal sealed class V4NodeEncryption
    {
        private static readonly ILog _log =
          LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        static V4NodeEncryption()
        {
            Instance = new V4NodeEncryption();
        }

        private static readonly V4NodeEncryption Instance;
        private readonly string _matrix = string.Empty;
        private readonly string _mov1 = string.Empty;
        private readonly string _mov2 = string.Empty;
        private int _iLcw;
        private int _iLs2E;
        private readonly int _iLam;
        private string _cWl = string.Empty;
        private readonly string[] _sCryptMatrix = new string[97];

        private V4NodeEncryption()
        {
            _matrix = "83tSG1hE2jPgiQRqJcTHndu6MeskNp4ODx5WXmo7KrflLUBwyA9CFbvIVYZaz0 $<>/\\!@()[]-.#&*{}';:,?=+~`^|%_";
            _matrix += Convert.ToString((char)13);
            _matrix += Convert.ToString((char)10);
            _matrix += Convert.ToString((char)34);
            int i;
            int j = 0;
            _iLam = _matrix.Length;

            _sCryptMatrix[0] = _matrix;

            // Row i is the alphabet rotated left by i places, made by moving the first character
            // of row i-1 to its end, so row i starts with alphabet character i.
            for (i = 1; i < _iLam; i++)
            {
                _mov1 = _sCryptMatrix[j].Substring(0, 1);
                _mov2 = _sCryptMatrix[j].Substring(1, (_iLam - 1));
                _sCryptMatrix[i] = _mov2 + _mov1;
                j += 1;
            }
        }

        public static V4NodeEncryption GetInstance => Instance;

        public string Encrypt(string sKey, string sText)
        {
            string sPlainTextArray = sText;
            var sNew = string.Empty;

            try
            {
                _iLs2E = sText.Length;
                _iLcw = sKey.Length;
                int j = 0;

                for (int i = 0; i < _iLs2E; i++)
                {
                    string sCharLookup = sPlainTextArray.Substring(i, 1);
                    int iMatrixLookup = _matrix.IndexOf(sCharLookup);

                    _cWl = sKey.Substring(j, 1);
                    // Row ii has alphabet[(c+ii) mod length] at column c, so the matching row is
                    // the offset that turns the text character into the key character, and that
                    // row's first character is emitted; text at index 2 with key at index 5
                    // matches row 3, giving alphabet[3].
                    for (int ii = 0; ii < _iLam; ii++)
                    {
                        if (_sCryptMatrix[ii].Substring(iMatrixLookup, 1) == _cWl)
                        {
                            string sAddVal = _sCryptMatrix[ii].Substring(0, 1);
                            sNew += sAddVal;
                            break;
                        }
                    }
                    j += 1;
                    // The key index wraps to 0, so the key repeats over the text; a key character
                    // missing from the alphabet matches no row and emits nothing.
                    if (j >= _iLcw)
                        j = 0;
                }
            }
            catch (Exception ex)
            {
                // A text character outside the alphabet, or an empty key, throws; the error is
                // logged and the characters built so far are returned.
                _log.Error(ex.Message);
            }

            return sNew;
        }
    }
}
