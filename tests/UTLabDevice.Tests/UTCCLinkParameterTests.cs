/*
 * Checks the Channel parameter through the UTBaseDevice interface. Setting the string "82" reads
 * back as the integer 82. An unknown name returns false from both SetParameter and GetParameter,
 * and the ref value stays null.
 */
using UT.Device;
using Xunit;

namespace UTLabDevice.Tests
{
    public class UTCCLinkParameterTests
    {
        private readonly UTBaseDevice mDevice = new UTCCLinkCreater().CreateInstance();

        [Fact]
        public void ChannelIsSetAndReadBack()
        {
            object pValue = null;

            Assert.True(mDevice.SetParameter("Channel", "82"));
            Assert.True(mDevice.GetParameter("Channel", ref pValue));
            Assert.Equal(82, pValue);
        }

        [Fact]
        public void UnknownParameterAnswersFalseBothWays()
        {
            object pValue = null;

            Assert.False(mDevice.SetParameter("Speed", 5));
            Assert.False(mDevice.GetParameter("Speed", ref pValue));
            Assert.Null(pValue);
        }
    }
}
