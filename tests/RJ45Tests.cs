/*
 * Checks RJ45 against a DeviceStub that echoes each command on a free loopback port. xUnit builds
 * a new instance for each test, so each test starts with a fresh stub, a fresh RJ45 and zero
 * counters, and Dispose stops the stub afterwards. The two counters record how often RJ45 raises
 * its connect and disconnect events.
 */
using System;
using System.Text;
using System.Threading;
using Daldelor.Communication.Stubs;
using Xunit;

namespace Daldelor.Communication.Tests
{
    public class RJ45Tests : IDisposable
    {
        private readonly DeviceStub device = new DeviceStub(0);
        private readonly RJ45 rj45;
        private int connects, disconnects;

        public RJ45Tests()
        {
            rj45 = new RJ45("127.0.0.1", device.Port.ToString());
            rj45.ConnectEvent += () => connects++;
            rj45.DisConnectEvent += () => disconnects++;
        }

        public void Dispose()
        {
            device.Stop();
        }

        [Fact]
        public void SetDevice_RepointsTheNextConnectAndClosesTheLink()
        {
            DeviceStub other = new DeviceStub(0);
            Assert.True(rj45.TestConnect());

            rj45.SetDevice("127.0.0.1", other.Port.ToString());
            Assert.False(rj45.IsConnect);
            // The first stub is stopped here, so the TestConnect that follows can succeed only if
            // the link now goes to the other stub's port.
            device.Stop();
            Assert.True(rj45.TestConnect());
            other.Stop();

            // The port text is expected to parse only as a plain decimal integer, so a hex form
            // throws FormatException.
            Assert.Throws<FormatException>(() => rj45.SetDevice("127.0.0.1", "0x1F"));
        }

        [Fact]
        public void TestConnect_ConnectsAgainAndFailsWhenRefused()
        {
            Assert.True(rj45.TestConnect());
            Assert.True(rj45.IsConnect);
            Assert.Equal(1, connects);
            // A second TestConnect on an open link is expected to succeed and raise the connect
            // event again, which takes connects from 1 to 2.
            Assert.True(rj45.TestConnect());
            Assert.Equal(2, connects);

            device.Stop();
            Assert.False(rj45.TestConnect());
            Assert.False(rj45.IsConnect);
        }

        [Fact]
        public void SendCommand_ReachesTheDeviceAndItsReplyIsRead()
        {
            byte[] command = Encoding.ASCII.GetBytes("MEASURE:VOLT? CH1");
            rj45.TestConnect();
            rj45.SendCommand(command);
            Assert.Equal(command, rj45.GetReceive());
            Assert.True(rj45.IsConnect);

            // A send while a disconnect is under way and the device is gone finds the link closed.
            Thread disconnecting = new Thread(rj45.DisConnect);
            disconnecting.Start();
            // The pause lets DisConnect begin on the other thread before the stub is stopped and
            // the send is tried.
            Thread.Sleep(200);
            device.Stop();
            rj45.SendCommand(command);
            disconnecting.Join();
            Assert.False(rj45.IsConnect);
        }

        [Fact]
        public void GetReceive_ShortReplyClearsTheFlagAndNothingIsSentAfterIt()
        {
            rj45.TestConnect();
            rj45.SendCommand(new byte[] { 1, 2, 3 });
            Assert.Equal(new byte[] { 1, 2, 3 }, rj45.GetReceive());
            // The three-byte echo is expected to clear IsConnect and raise the disconnect event
            // once, while the longer command in the SendCommand test leaves the link open.
            Assert.False(rj45.IsConnect);
            Assert.Equal(1, disconnects);

            rj45.SendCommand(new byte[] { 4, 5, 6 });
            Assert.Null(rj45.GetReceive());
        }

        [Fact]
        public void DisConnect_ClosesTheLink()
        {
            rj45.TestConnect();
            rj45.DisConnect();
            Assert.False(rj45.IsConnect);
            Assert.Equal(1, disconnects);
            rj45.SendCommand(new byte[14]);
            Assert.Null(rj45.GetReceive());
        }

        [Fact]
        public void DeviceDroppingTheLink_ClearsTheFlagAndRaisesTheEvent()
        {
            rj45.TestConnect();
            device.Stop();
            // The drop is noticed asynchronously, so the loop polls up to 50 times at 100 ms each,
            // about five seconds, before asserting.
            for (int i = 0; i < 50 && rj45.IsConnect; i++) Thread.Sleep(100);
            Assert.False(rj45.IsConnect);
            Assert.Equal(1, disconnects);
        }
    }
}
