/*
 * xUnit tests that drive a J2534 client over ISO15765 against a wireless adapter on loopback;
 * xUnit builds a new class instance per test, so each test gets its own adapter and client. The
 * tests cover connecting, voltage, network name, delays, sends, periodic messages, UDS replies and
 * losing the adapter.
 */
using System;
using System.Threading.Tasks;
using MCommunication;
using Xunit;

namespace MTuner.Tests
{
    public class WirelessJ2534Tests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor, so adapter.Port is ready when j2534 is
        /// built.
        /// </summary>
        readonly WirelessAdapter.Adapter adapter = new WirelessAdapter.Adapter(0);
        readonly J2534 j2534;

        public WirelessJ2534Tests()
        {
            j2534 = new J2534(J2534.ISO15765, true, new MUtils.ConsoleAccess(), $"127.0.0.1:{adapter.Port}");
        }

        /// <summary>
        /// Runs after every test, so the adapter is stopped a second time in tests that already
        /// stopped it.
        /// </summary>
        public void Dispose()
        {
            j2534.J2534DisconnectAndClose();
            adapter.Stop();
        }

        [Fact]
        public async Task ConnectsAndTalksToTheAdapter()
        {
            Assert.True(await j2534.OpenAndConnect(true));
            Assert.Equal(12.6, await j2534.GetBatteryVoltage());
            Assert.Equal($"127.0.0.1:{adapter.Port}", j2534.GetCurrentNetwork());
            Assert.True(await j2534.SetInterframeDelay(0x0A));
            Assert.True(await j2534.SendMsg(0x7E0, [0x3E, 0x00]));
            FilterIdResult periodic = await j2534.StartPeriodicMessage(0x7E0, [0x3E, 0x80], 100);
            Assert.True(await j2534.StopPeriodicMessage(periodic.Id));
            // The second stop with the same id must fail.
            Assert.False(await j2534.StopPeriodicMessage(periodic.Id));
        }

        [Fact]
        public async Task CommunicateUDSGivesPositiveAndNegativeReplies()
        {
            await j2534.OpenAndConnect(false);
            Assert.Equal("PositiveResponse 62F190", await WiredJ2534Tests.Uds(j2534, "22F190"));
            Assert.Equal("NegativeResponse 7F9911", await WiredJ2534Tests.Uds(j2534, "99"));
        }

        [Fact]
        public async Task LosingTheAdapterFiresDisconnectEvent()
        {
            int fired = 0;
            j2534.SubscribeDisconnectEvent(() => fired++);
            await j2534.OpenAndConnect(true);
            adapter.Stop();
            // The failed check fires the subscribed handler exactly once and clears the current
            // network.
            Assert.False(await j2534.CheckIsConnected());
            Assert.Equal(1, fired);
            Assert.Null(j2534.GetCurrentNetwork());
        }

        [Fact]
        public async Task OpenAndConnectFailsWhereNothingListens()
        {
            adapter.Stop();
            Assert.False(await j2534.OpenAndConnect(false));
        }
    }
}
