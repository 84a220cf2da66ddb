/*
 * Connects to a wired or wireless adapter, logs CAN traffic to the console, and sends each hex
 * request on the command line as a UDS request, printing the status and reply; exits with 1 when
 * the connection fails.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MCommunication;

namespace MTuner
{
    internal static class Program
    {
        // wired <txId> <rxId> <request hex>... or wireless <host:port> <txId> <rxId> <request hex>...
        static async Task<int> Main(string[] args)
        {
            bool wireless = args[0] == "wireless";
            // Index of the tx id, since wireless puts the address at args[1]. E.g. "wired 7E0 7E8
            // 22F190" takes tx from 1, rx from 2 and requests from 3.
            int ids = wireless ? 2 : 1;
            MUtils.ConsoleAccess console = new MUtils.ConsoleAccess();
            J2534 j2534 = new J2534(J2534.ISO15765, wireless, console, wireless ? args[1] : null);
            j2534.SubscribeDisconnectEvent(() => console.WriteLine("Disconnected"));
            if (!await j2534.OpenAndConnect(true))
            {
                return 1;
            }
            // Attached after the connect, so only later traffic, including the listen loop's
            // reads, is logged.
            j2534.AttachCANLogger(new CANLog(Console.Out));
            console.WriteLine($"Battery voltage: {await j2534.GetBatteryVoltage()} V");
            foreach (string request in args.Skip(ids + 2))
            {
                UDSResponse response = await j2534.CommunicateUDS(new UDSRequest
                {
                    TxArbId = Convert.ToInt32(args[ids], 16),
                    RxArbId = Convert.ToInt32(args[ids + 1], 16),
                    Data = Convert.FromHexString(request),
                }, 2000);
                // Each request waits up to 2000 ms for the lock and for each reply.
                console.WriteLine($"{response.Status} {BitConverter.ToString(response.Data).Replace('-', ' ')}");
            }
            j2534.DetachCANLogger();
            j2534.J2534DisconnectAndClose();
            return 0;
        }
    }
}
