/*
 * Tests UTCCLink through its creator with only a channel set: Initiate, word transfer on D, R and
 * Ww, setting and clearing X and Y bits, reading LY, and Dispose. Each test opens one device
 * through Open, which keeps it in mDevice so that the xUnit Dispose closes it after the test.
 * xUnit makes a new class instance per test, so one device never outlives its test. The tests
 * expect bit changes to show up only after the device's polling updates its buffer, so they check
 * them through Polled.
 */
using System;
using System.Diagnostics;
using System.Threading;
using UT.Device;
using Xunit;

namespace UTLabDevice.Tests
{
    /// <summary>
    /// UTCCLink on the stand-in board driver (stubs/): every device opened here is disposed after its test.
    /// </summary>
    public class UTCCLinkBoardTests : IDisposable
    {
        private UTCCLink mDevice;

        /// <summary>
        /// Sets the channel without any XML element, so LoadSetting is never needed here. A second
        /// call within one test would replace mDevice, and only the last device would then be
        /// disposed.
        /// </summary>
        private UTCCLink Open(int aChannel)
        {
            mDevice = (UTCCLink)new UTCCLinkCreater().CreateInstance();
            mDevice.SetParameter("Channel", aChannel);
            return mDevice;
        }

        /// <summary>
        /// Checks the condition every 10 ms until it holds or 2000 ms have passed, then returns one
        /// final check. A condition that becomes true right at the deadline therefore still passes.
        /// </summary>
        private static bool Polled(Func<bool> aCondition)
        {
            Stopwatch pWatch = Stopwatch.StartNew();
            while (!aCondition() && pWatch.ElapsedMilliseconds < 2000)
                Thread.Sleep(10);
            return aCondition();
        }

        public void Dispose()
        {
            if (mDevice != null)
                mDevice.Dispose();
        }

        [Fact]
        public void InitiateOpensABoardChannel()
        {
            Assert.True(Open(81).Initiate());
            Assert.NotEqual(-1, mDevice.GetCCLinkStatus());
        }

        [Fact]
        public void InitiateOnAChannelWithNoBoardFailsAndTheDeviceDoesNothing()
        {
            Int16[] pData = { 7 };

            // The tests expect channel 1 not to open. After that failure the status must be -1,
            // and SendData, ReceiveData and ReadBitOnOff must not throw or touch the data, so
            // pData keeps 7 and the bit reads off.
            Assert.False(Open(1).Initiate());
            Assert.Equal(-1, mDevice.GetCCLinkStatus());
            mDevice.SendData(UTCCLink.D, 0, pData);
            mDevice.ReceiveData(UTCCLink.D, 0, pData);
            Assert.Equal(7, pData[0]);
            Assert.False(mDevice.ReadBitOnOff(UTCCLink.X, 0xA00));
        }

        [Fact]
        public void WordsRoundTripOnEachWordDevice()
        {
            Assert.True(Open(82).Initiate());
            mDevice.SendData(UTCCLink.D, 100, new Int16[] { 1, -2, 3 });
            mDevice.SendData(UTCCLink.R, 100, new Int16[] { 4, 5, 6 });
            // short.MaxValue checks that the top of the Int16 range comes back unchanged.
            mDevice.SendData(UTCCLink.Ww, 100, new Int16[] { 7, 8, short.MaxValue });

            Int16[] pD = new Int16[3], pR = new Int16[3], pWw = new Int16[3];
            mDevice.ReceiveData(UTCCLink.D, 100, pD);
            mDevice.ReceiveData(UTCCLink.R, 100, pR);
            mDevice.ReceiveData(UTCCLink.Ww, 100, pWw);
            Assert.Equal(new Int16[] { 1, -2, 3 }, pD);
            Assert.Equal(new Int16[] { 4, 5, 6 }, pR);
            Assert.Equal(new Int16[] { 7, 8, short.MaxValue }, pWw);
        }

        [Fact]
        public void BitsSetAndResetOnXAndYAreSeenOncePolled()
        {
            Assert.True(Open(83).Initiate());
            mDevice.SetBitOn(UTCCLink.X, 0xA05);
            mDevice.SetBitOn(UTCCLink.Y, 0xA1F);
            Assert.True(Polled(() => mDevice.ReadBitOnOff(UTCCLink.X, 0xA05)));
            Assert.True(Polled(() => mDevice.ReadBitOnOff(UTCCLink.Y, 0xA1F)));
            // The same addresses on the other device must stay off, so X and Y bits do not share
            // storage.
            Assert.False(mDevice.ReadBitOnOff(UTCCLink.Y, 0xA05));
            Assert.False(mDevice.ReadBitOnOff(UTCCLink.X, 0xA1F));

            mDevice.SetBitOff(UTCCLink.X, 0xA05);
            mDevice.SetBitOff(UTCCLink.Y, 0xA1F);
            Assert.True(Polled(() => !mDevice.ReadBitOnOff(UTCCLink.X, 0xA05)));
            Assert.True(Polled(() => !mDevice.ReadBitOnOff(UTCCLink.Y, 0xA1F)));
        }

        [Fact]
        public void ReadBitOnOffOfLYFollowsTheYBit()
        {
            Assert.True(Open(81).Initiate());
            mDevice.SetBitOn(UTCCLink.Y, 0xA21);
            // Reading LY at the address just set on Y is expected to follow that Y bit once the
            // polling has run.
            Assert.True(Polled(() => mDevice.ReadBitOnOff(UTCCLink.LY, 0xA21)));
            mDevice.SetBitOff(UTCCLink.Y, 0xA21);
            Assert.True(Polled(() => !mDevice.ReadBitOnOff(UTCCLink.LY, 0xA21)));
        }

        [Fact]
        public void PollingStopsAfterDispose()
        {
            Assert.True(Open(84).Initiate());
            mDevice.Dispose();
            // Waits after Dispose, then sets a bit and waits again. The bit must stay off, which
            // the test takes as the buffer no longer being updated.
            Thread.Sleep(100);
            mDevice.SetBitOn(UTCCLink.X, 0xA30);
            Thread.Sleep(100);
            Assert.False(mDevice.ReadBitOnOff(UTCCLink.X, 0xA30));
        }
    }
}
