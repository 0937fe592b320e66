using MivaZo.Helpers;
using Xunit;

namespace IxsaRia.Tests
{
    public class WidgetStatusHelperTests
    {
        // The mask 65535 reads the coach value as signed 16-bit; another positive mask filters
        // bits; no mask passes the value through.
        [Theory]
        [InlineData(65535, 65535, -1)]
        [InlineData(65535, 32768, -32768)]
        [InlineData(65535, 1234, 1234)]
        [InlineData(0x0F0, 0xABC, 0x0B0)]
        [InlineData(0, 0xABC, 0xABC)]
        public void CoachValueIsMaskedOrSignExtended(int bitMask, int coachValue, int expected)
        {
            Assert.Equal(expected, WidgetStatusHelper.GetNewWidgetValue(bitMask, coachValue));
        }
    }
}
