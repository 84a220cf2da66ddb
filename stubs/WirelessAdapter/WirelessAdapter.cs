// Stand-in for the wireless J2534 adapter and the car's ECUs behind it, not the adapter's firmware:
// answers WirelessJ2534's frames on 127.0.0.1:<port> by the ECU rules of stubs/op20pt32.c.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace WirelessAdapter
{
    internal class Adapter
    {
        readonly TcpListener listener;
        readonly Dictionary<uint, byte[]> periodic = new Dictionary<uint, byte[]>();
        TcpClient client;
        uint lastPeriodicId;
        byte stMin;

        internal int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        internal Adapter(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            // A thread of its own, so that callers blocking the thread pool in the same process never stall it.
            new Thread(Run) { IsBackground = true }.Start();
        }

        static void Main(string[] args)
        {
            Console.WriteLine($"Wireless adapter stand-in on 127.0.0.1:{new Adapter(int.Parse(args[0])).Port}");
            Thread.Sleep(Timeout.Infinite);
        }

        internal void Stop()
        {
            listener.Stop();
            client?.Close();
        }

        // Serves one connection at a time, until Stop.
        void Run()
        {
            try
            {
                while (true)
                {
                    using (client = listener.AcceptTcpClient())
                    {
                        Serve(client.GetStream());
                    }
                }
            }
            catch (Exception)
            {
                // Stopped.
            }
        }

        void Serve(NetworkStream stream)
        {
            byte[] head = new byte[3];
            try
            {
                while (true)
                {
                    stream.ReadExactly(head);
                    byte[] payload = new byte[head[1] << 8 | head[2]];
                    stream.ReadExactly(payload);
                    foreach (byte[] reply in Answer(head[0], payload))
                    {
                        stream.Write([head[0], (byte)(reply.Length >> 8), (byte)reply.Length, .. reply]);
                    }
                }
            }
            catch (IOException)
            {
                // The caller left.
            }
        }

        static uint Number(byte[] bytes, int at) => (uint)(bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3]);

        static byte[] Bytes(uint value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];

        /// <summary>
        /// The replies to one frame, each with its status byte first.
        /// </summary>
        List<byte[]> Answer(byte type, byte[] p)
        {
            const byte done = 0, failed = 1;
            switch (type)
            {
                case 1: // UDSTransmit: tx id, data; the ECU's answer goes nowhere
                    return [[p.Length > 4 ? done : failed]];
                case 2: // UDSRequest: tx id, rx id, data; the ECU at id N answers from N + 8
                    if (p.Length < 9 || Number(p, 4) != Number(p, 0) + 8)
                    {
                        return [[failed]];
                    }
                    byte sid = p[8];
                    if (sid < 0x10 || sid > 0x3E)
                    {
                        return [[done, 0x7F, sid, 0x11]];
                    }
                    List<byte[]> answers = sid == 0x31 ? [[done, 0x7F, sid, 0x78]] : [];
                    answers.Add([done, (byte)(sid + 0x40), .. p[9..]]);
                    return answers;
                case 3: // StartPeriodicMessage: CAN id, interval ms, data
                    periodic[++lastPeriodicId] = p;
                    return [[done, .. Bytes(lastPeriodicId)]];
                case 4: // StopPeriodicMessage: id
                    return [[periodic.Remove(Number(p, 0)) ? done : failed]];
                case 5: // ReadVBATT
                    uint millivolts = uint.TryParse(Environment.GetEnvironmentVariable("ADAPTER_VBATT_MV"), out uint mv) ? mv : 12600;
                    return [[done, .. Bytes(millivolts)]];
                case 6: // SetSTMIN: stMin
                    stMin = p[0];
                    return [[done]];
                default:
                    return [[failed]];
            }
        }
    }
}
