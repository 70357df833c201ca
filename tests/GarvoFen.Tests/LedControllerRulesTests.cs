using LedManager;
using Xunit;

namespace GarvoFen.Tests
{
    /// <summary>Rules of LedController that need no hardware.</summary>
    public class LedControllerRulesTests
    {
        [Fact]
        public void SetBitInByteSetsAndClearsOneBitAndIgnoresBitsPastSeven()
        {
            byte data = 0x01;
            LedController.SetBitInByte(ref data, 3, true);
            Assert.Equal(0x09, data);
            LedController.SetBitInByte(ref data, 0, false);
            Assert.Equal(0x08, data);
            LedController.SetBitInByte(ref data, 8, true);
            Assert.Equal(0x08, data);
        }
    }
}
