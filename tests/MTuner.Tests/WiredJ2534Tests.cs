/*
 * Drives a wired J2534 through connecting, the battery reading, UDS exchanges, filters, periodic
 * messages, the listen loop and disconnecting. xUnit builds a fresh instance for each test and
 * calls Dispose after it, so each test starts with its own unconnected object and ends with the
 * adapter closed.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using MCommunication;
using Xunit;

namespace MTuner.Tests
{
    // One class, so that its tests never share the driver stand-in at once.
    public class WiredJ2534Tests : IDisposable
    {
        readonly J2534 j2534 = new J2534(J2534.ISO15765, false, new MUtils.ConsoleAccess());

        public void Dispose()
        {
            j2534.J2534DisconnectAndClose();
        }

        internal static async Task<string> Uds(J2534 j2534, string request, int rxArbId = 0x7E8)
        {
            // Fixed tx id 0x7E0 and a 200 ms timeout; returns status and reply hex, e.g.
            // "PositiveResponse 62F190".
            UDSResponse response = await j2534.CommunicateUDS(new UDSRequest { TxArbId = 0x7E0, RxArbId = rxArbId, Data = Convert.FromHexString(request) }, 200);
            return $"{response.Status} {Convert.ToHexString(response.Data)}";
        }

        [Fact]
        public async Task ConnectsAndReadsBatteryVoltage()
        {
            string changed = null;
            // Keeps the last property name raised, to show that connecting raised ConnectStatus.
            j2534.PropertyChanged += (sender, e) => changed = e.PropertyName;
            Assert.True(await j2534.OpenAndConnect(false));
            Assert.Equal(ConnStatus.Connected, j2534.ConnectStatus);
            Assert.Equal("ConnectStatus", changed);
            Assert.True(await j2534.CheckIsConnected());
            // 12.6 means the driver reported 12600 mV.
            Assert.Equal(12.6, await j2534.GetBatteryVoltage());
            // 0xF5 is an STmin in tenths of a millisecond, i.e. 0.5 ms.
            Assert.True(await j2534.SetInterframeDelay(0xF5));
            Assert.Null(j2534.GetCurrentNetwork());
            char[] firmware = new char[80], dll = new char[80], api = new char[80];
            Assert.Equal(0u, J2534.PassThruReadVersion(1, firmware, dll, api));
            Assert.Equal("1.0 1.0 04.04", new string([.. firmware, ' ', .. dll, ' ', .. api]).Replace("\0", ""));
        }

        [Fact]
        public async Task CommunicateUDSFollowsTheReplyRules()
        {
            // Before connecting, CommunicateUDS returns NotConnected without touching the driver.
            Assert.Equal("NotConnected ", await Uds(j2534, "1003"));
            await j2534.OpenAndConnect(false);
            // Positive because 0x62 is 0x22 + 0x40.
            Assert.Equal("PositiveResponse 62F190", await Uds(j2534, "22F190"));
            Assert.Equal("NegativeResponse 7F9911", await Uds(j2534, "99"));
            // Positive even if a 7F 31 78 arrives first, since the loop waits again after it.
            Assert.Equal("PositiveResponse 7101", await Uds(j2534, "3101"));
            // No reply comes from 0x7E9 within 200 ms.
            Assert.Equal("TimedOut ", await Uds(j2534, "1003", 0x7E9));
        }

        [Fact]
        public async Task FiltersAndPeriodicMessagesStartAndStop()
        {
            await j2534.OpenAndConnect(false);
            FilterIdResult filter = await j2534.StartMsgFilter(0x7E0, 0x7E8);
            Assert.True(filter.Success);
            Message reply = await j2534.SendMsgGetResponse(0x7E0, 0x7E8, [0x3E, 0x00]);
            // 0x7E is 0x3E + 0x40.
            Assert.Equal((0x7E8u, "7E00"), (reply.ArbId, Convert.ToHexString(reply.Data)));
            Assert.True(await j2534.StopMsgFilter(filter.Id));
            // Stopping an id a second time fails.
            Assert.False(await j2534.StopMsgFilter(filter.Id));
            FilterIdResult periodic = await j2534.StartPeriodicMessage(0x7E0, [0x3E, 0x80], 100);
            Assert.True(periodic.Success);
            Assert.True(await j2534.StopPeriodicMessage(periodic.Id));
            Assert.False(await j2534.StopPeriodicMessage(periodic.Id));
        }

        [Fact]
        public async Task ListenLoopLogsRepliesOnANewProtocol()
        {
            StringWriter log = new StringWriter();
            await j2534.OpenAndConnect(true);
            // On CAN, StartFilter sets a pass filter instead of a flow-control filter.
            await j2534.SwitchProtocol(J2534.CAN);
            Assert.True((await j2534.StartMsgFilter(0x7E0, 0x7E8)).Success);
            j2534.AttachCANLogger(new CANLog(log));
            // SendMsg only writes and logs Tx; the Rx line can come only from the listen loop's
            // Poll.
            Assert.True(await j2534.SendMsg(0x7E0, [0x10, 0x03]));
            // Waits up to 50 rounds of 20 ms for the loop to log the reply.
            for (int i = 0; i < 50 && !log.ToString().Contains("Rx"); i++)
            {
                await Task.Delay(20);
            }
            Assert.Equal($"Tx 7E0 10 03{Environment.NewLine}Rx 7E8 50 03{Environment.NewLine}", log.ToString());
        }

        [Fact]
        public async Task DisconnectAndCloseFiresDisconnectEvent()
        {
            int fired = 0;
            j2534.SubscribeDisconnectEvent(() => fired++);
            await j2534.OpenAndConnect(true);
            j2534.J2534DisconnectAndClose();
            // The event has already fired, because J2534DisconnectAndClose runs on this thread.
            Assert.Equal(1, fired);
            Assert.Equal(ConnStatus.Disconnected, j2534.ConnectStatus);
            Assert.False(await j2534.CheckIsConnected());
        }

        [Fact]
        public void ConvertsSTminAndArbitrationIds()
        {
            Assert.Equal(0x7Fu, j2534.ToUInt32BigEndian([0xFF, 0x00, 0x00, 0x00, 0x7F], 1));
            Assert.Equal(5, j2534.STminToInterframeDelay(0x05));
            Assert.Equal(0.3, j2534.STminToInterframeDelay(0xF3));
            // 0xF0 lies outside the tenths range and is capped at 0x7F.
            Assert.Equal(127, j2534.STminToInterframeDelay(0xF0));
        }
    }
}
