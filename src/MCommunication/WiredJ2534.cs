/*
 * Carries out each adapter step as a call into the native PassThru API and keeps the device and
 * channel handles that the API fills in. Open opens the device, then uses Reconnect to open a
 * channel at 500000 baud on the current protocol; Close releases both. Messages travel in a
 * fixed-size buffer whose first four bytes hold the arbitration id. A failed driver call passes
 * through Check, which writes the driver's last error text to the console.
 */
using System;
using System.Buffers.Binary;
using System.Text;

namespace MCommunication
{
    /// <summary>
    /// The wired adapter, through the native driver op20pt32.dll.
    /// </summary>
    internal class WiredJ2534 : J2534Adapter
    {
        const uint Baudrate = 500000;
        uint deviceId;
        /// <summary>
        /// Both handles are filled by the driver through ref; channelId 0 means no channel is open,
        /// which Reconnect and Close rely on.
        /// </summary>
        uint channelId;

        public WiredJ2534(uint protocol, MUtils.ConsoleAccess console) : base(protocol, console)
        {
        }

        // Puts the driver's text for a failed call on the console.
        bool Check(bool ok)
        {
            if (ok)
            {
                return true;
            }
            StringBuilder text = new StringBuilder(256);
            J2534.PassThruGetLastError(text);
            return Fail(text.ToString());
        }

        bool Check(uint status)
        {
            return Check(status == (uint)J2534.J2534Err.STATUS_NOERROR);
        }

        // A message on the channel's protocol: the 4-byte big-endian id, then the data.
        PASSTHRU_MSG NewMsg(uint arbId, byte[] data)
        {
            // The 4128-byte buffer serves for sends and reads alike, and data beyond 4124 bytes
            // makes CopyTo throw. E.g. id 0x7E0 with 22 F1 90 gives 00 00 07 E0 22 F1 90 and
            // DataSize 7; only ISO 15765 messages get the pad flag.
            PASSTHRU_MSG msg = new PASSTHRU_MSG
            {
                ProtocolID = protocol,
                TxFlags = protocol == J2534.ISO15765 ? J2534.ISO15765_FRAME_PAD : 0,
                DataSize = 4 + (uint)data.Length,
                Data = new byte[4128],
            };
            BinaryPrimitives.WriteUInt32BigEndian(msg.Data, arbId);
            data.CopyTo(msg.Data, 4);
            return msg;
        }

        protected override bool Open()
        {
            // A failed device open skips the channel open.
            return Check(J2534.PassThruOpen('\0', ref deviceId)) && Reconnect();
        }

        protected override bool Reconnect()
        {
            // Drops the old channel first; a failed disconnect is only reported, and the connect
            // is still tried.
            if (channelId != 0)
            {
                Check(J2534.PassThruDisconnect(channelId));
            }
            // Clearing the receive buffer keeps frames queued under the old channel from being
            // read as replies.
            return Check(J2534.PassThruConnect(deviceId, protocol, 0, Baudrate, ref channelId))
                && Check(J2534.Ioctl.ClearReceiveBuffer(channelId));
        }

        protected override void Close()
        {
            // Return codes are ignored; channelId goes back to 0 so that a later Open does not
            // disconnect a stale handle.
            J2534.PassThruDisconnect(channelId);
            J2534.PassThruClose(deviceId);
            channelId = 0;
        }

        protected override uint? ReadVBatt()
        {
            uint millivolts = 0;
            // Null on failure, which CheckIsConnected takes as the adapter being gone.
            return Check(J2534.Ioctl.ReadBatteryVoltage(deviceId, ref millivolts)) ? millivolts : null;
        }

        protected override bool SetSTmin(uint stMin)
        {
            return Check(J2534.Ioctl.SetTxInterFrameDelay(channelId, stMin));
        }

        protected override bool Write(uint tx, uint? rx, byte[] data, int timeout_mS)
        {
            PASSTHRU_MSG msg = NewMsg(tx, data);
            uint count = 1;
            return Check(J2534.PassThruWriteMsgs(channelId, ref msg, ref count, (uint)timeout_mS));
        }

        // One message, handed to the CAN log; null when none came, or for a TX_DONE or first-frame indication.
        Message ReadOne(int timeout_mS)
        {
            PASSTHRU_MSG msg = NewMsg(0, []);
            uint count = 1;
            // Compared directly instead of through Check, so an empty read or a timeout writes
            // nothing to the console.
            if (J2534.PassThruReadMsgs(channelId, ref msg, ref count, (uint)timeout_mS) != (uint)J2534.J2534Err.STATUS_NOERROR
                || count == 0 || (msg.RxStatus & (J2534.TX_DONE | J2534.ISO15765_FIRST_FRAME)) != 0)
            {
                return null;
            }
            // Logged here, so the CAN log shows every kept read, including those that Receive then
            // drops for another id.
            return Logged(false, ToUInt32BigEndian(msg.Data, 0), msg.Data[4..(int)msg.DataSize]);
        }

        protected override Message Receive(uint rx, int timeout_mS)
        {
            // Each ReadOne may wait the full timeout, and the deadline is tested only after it
            // returns. With 200 ms, a foreign frame at 150 ms can stretch the wait to about 350
            // ms. The do-while reads at least once, even with timeout 0.
            DateTime until = DateTime.Now.AddMilliseconds(timeout_mS);
            do
            {
                Message message = ReadOne(timeout_mS);
                if (message?.ArbId == rx)
                {
                    return message;
                }
            }
            while (DateTime.Now < until);
            return null;
        }

        protected override bool Poll()
        {
            // Drains every queued message without waiting, which puts unsolicited traffic into the
            // CAN log.
            while (ReadOne(0) != null)
            {
            }
            return true;
        }

        protected override FilterIdResult StartFilter(uint tx, uint rx)
        {
            // An all-ones mask over the id bytes makes the pattern an exact match on rx. On ISO
            // 15765 the flow-control message carries tx; on other protocols a pass filter is used.
            PASSTHRU_MSG mask = NewMsg(0xFFFFFFFF, []);
            PASSTHRU_MSG pattern = NewMsg(rx, []);
            PASSTHRU_MSG flowControl = NewMsg(tx, []);
            FilterIdResult result = new FilterIdResult();
            result.Success = Check(J2534.PassThruStartMsgFilter(channelId, protocol == J2534.ISO15765 ? J2534.FLOW_CONTROL_FILTER : J2534.PASS_FILTER,
                ref mask, ref pattern, ref flowControl, ref result.Id));
            return result;
        }

        protected override bool StopFilter(uint filterId)
        {
            return Check(J2534.PassThruStopMsgFilter(channelId, filterId));
        }

        protected override FilterIdResult StartPeriodic(uint canID, byte[] data, int timeInterval)
        {
            PASSTHRU_MSG msg = NewMsg(canID, data);
            FilterIdResult result = new FilterIdResult();
            result.Success = Check(J2534.PassThruStartPeriodicMsg(channelId, ref msg, ref result.Id, (uint)timeInterval));
            return result;
        }

        protected override bool StopPeriodic(uint msgId)
        {
            return Check(J2534.PassThruStopPeriodicMsg(channelId, msgId));
        }

        public override string GetCurrentNetwork()
        {
            // A wired link has no network address to report.
            return null;
        }
    }
}
