/*
 * Holds a DateTime and a float frequency as internally settable properties, both set by its
 * constructor.
 */
using System;
namespace ArcEngine.ArcCaches
{
    public class SkimDupeDat
    {
        internal DateTime LastNonDupeDts { get; set; }
        internal float Freq { get; set; }

        internal SkimDupeDat(DateTime lastNonDupeDts, float freq)
        {
            LastNonDupeDts = lastNonDupeDts;
            Freq = freq;
        }
    }
}
