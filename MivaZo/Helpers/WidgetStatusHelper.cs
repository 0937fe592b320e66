/*
 * Normalizes a raw widget value with its bit mask before use.
 */
using SoldeVo;

namespace MivaZo.Helpers
{
    public static class WidgetStatusHelper
    {
        private static readonly int NegativeNumberBitMask = 65535;

        public static int GetNewWidgetValue(int bitMask, int newVal)
        {
            if (bitMask == NegativeNumberBitMask)
            {
                // A mask of 65535 marks a signed 16-bit value: 65535 becomes -1.
                newVal = (short) newVal;
            }
            else if (bitMask > 0)
            {
                // Any other positive mask keeps only the masked bits: mask 15 with value 4660
                // gives 4. A mask of zero or less leaves the value unchanged.
                newVal = newVal & bitMask;
            }

            return newVal;
        }
    }
}
