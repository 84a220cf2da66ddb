/*
 * Carries out each adapter step as a framed exchange over one TCP connection. Call writes a frame,
 * and Read waits for the reply of the same type, passing over replies of other types. Open
 * connects to host:port and counts the adapter present only when a battery read answers. A UDS
 * request is written without waiting, and each of its replies is then fetched by Receive.
 */
using System;
using System.Buffers.Binary;
using System.Net.Sockets;

namespace MCommunication
{
    /// <summary>
    /// The wireless adapter over TCP. Each frame is [type: 1][payload length: 2][payload], numbers
    /// big-endian; each reply has its request's type and starts with a status byte, 0 for done.
    /// </summary>
    internal class WirelessJ2534 : J2534Adapter
    {
        // The adapter's address when the caller names none.
        const string DefaultNetwork = "192.168.4.1:35000";
        /// <summary>
        /// host:port; the part after the last colon is the port.
        /// </summary>
        readonly string network;
        TcpClient client;

        public WirelessJ2534(uint protocol, MUtils.ConsoleAccess console, string preferredNetwork) : base(protocol, console)
        {
            network = preferredNetwork ?? DefaultNetwork;
        }

        static byte[] BigEndian(uint value)
        {
            byte[] bytes = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
            return bytes;
        }

        void WriteFrame(WJ2534MessageType type, byte[] payload)
        {
            // The two length bytes hold payloads of up to 65535 bytes; e.g. a 3-byte payload is
            // sent with length bytes 00 03.
            client.GetStream().Write([(byte)type, (byte)(payload.Length >> 8), (byte)payload.Length, .. payload]);
        }

        /// <summary>
        /// The reply's payload after its status byte; null when not done or none came in time.
        /// </summary>
        byte[] Call(WJ2534MessageType type, byte[] payload, int timeout_mS = LockTimeout_mS)
        {
            WriteFrame(type, payload);
            return Read(type, timeout_mS);
        }

        // Passes over late replies to earlier requests.
        byte[] Read(WJ2534MessageType type, int timeout_mS)
        {
            NetworkStream stream = client.GetStream();
            byte[] head = new byte[3], payload;
            do
            {
                // Poll takes microseconds, hence the factor 1000. The timeout restarts for each
                // skipped frame, and once a frame starts, ReadExactly blocks until it is whole. A
                // closed connection polls as readable and ReadExactly then throws, which Locked
                // turns into a lost adapter.
                if (!client.Client.Poll(timeout_mS * 1000, SelectMode.SelectRead))
                {
                    return null;
                }
                stream.ReadExactly(head);
                stream.ReadExactly(payload = new byte[head[1] << 8 | head[2]]);
            }
            while (head[0] != (byte)type);
            // A nonzero status or an empty payload gives null. E.g. 00 00 00 31 38 gives 00 00 31
            // 38, which ReadVBatt reads as 12600 mV.
            return payload is [0, ..] ? payload[1..] : null;
        }

        protected override bool Open()
        {
            int colon = network.LastIndexOf(':');
            // TcpClient connects here and throws when the host refuses or the port is not a
            // number; Locked then reports the error and marks the adapter lost.
            client = new TcpClient(network[..colon], int.Parse(network[(colon + 1)..]));
            return ReadVBatt() != null || Fail($"The adapter at {network} does not answer.");
        }

        protected override void Close()
        {
            client?.Close();
        }

        public override string GetCurrentNetwork()
        {
            return ConnectStatus == ConnStatus.Connected ? network : null;
        }

        protected override uint? ReadVBatt()
        {
            byte[] reply = Call(WJ2534MessageType.ReadVBATT, []);
            // Needs four reply bytes; a shorter reply throws inside Locked.
            return reply == null ? null : ToUInt32BigEndian(reply, 0);
        }

        protected override bool SetSTmin(uint stMin)
        {
            // Only the low byte of stMin is sent.
            return Call(WJ2534MessageType.SetSTMIN, [(byte)stMin]) != null;
        }

        protected override bool Write(uint tx, uint? rx, byte[] data, int timeout_mS)
        {
            if (rx == null)
            {
                // With no rx id, the adapter's status reply is awaited, so the write itself is
                // confirmed.
                return Call(WJ2534MessageType.UDSTransmit, [.. BigEndian(tx), .. data], timeout_mS) != null;
            }
            // The replies to a UDSRequest are read by Receive.
            WriteFrame(WJ2534MessageType.UDSRequest, [.. BigEndian(tx), .. BigEndian(rx.Value), .. data]);
            // True only means the frame was written; a refused request shows up later as Receive
            // returning null.
            return true;
        }

        protected override Message Receive(uint rx, int timeout_mS)
        {
            byte[] reply = Read(WJ2534MessageType.UDSRequest, timeout_mS);
            // The reply carries no id, so it is tagged with rx.
            return reply == null ? null : Logged(false, rx, reply);
        }

        // Each UDSRequest names its rx id, so the adapter needs no filter.
        protected override FilterIdResult StartFilter(uint tx, uint rx)
        {
            // Success follows the connection alone; Id keeps its default value, and StopFilter
            // ignores it.
            return new FilterIdResult { Success = ConnectStatus == ConnStatus.Connected };
        }

        protected override bool StopFilter(uint filterId)
        {
            return ConnectStatus == ConnStatus.Connected;
        }

        protected override FilterIdResult StartPeriodic(uint canID, byte[] data, int timeInterval)
        {
            // Payload: CAN id, then interval, then data, with each number four bytes big-endian;
            // the reply's first four bytes are the id that StopPeriodic takes.
            byte[] reply = Call(WJ2534MessageType.StartPeriodicMessage, [.. BigEndian(canID), .. BigEndian((uint)timeInterval), .. data]);
            return new FilterIdResult { Success = reply != null, Id = reply == null ? 0 : ToUInt32BigEndian(reply, 0) };
        }

        protected override bool StopPeriodic(uint msgId)
        {
            return Call(WJ2534MessageType.StopPeriodicMessage, BigEndian(msgId)) != null;
        }
    }
}
