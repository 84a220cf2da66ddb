using System;
using System.IO;
using MCommunication;

namespace MTuner
{
    /// <summary>
    /// Writes one line for each message an adapter sends or receives while this log is attached.
    /// </summary>
    internal class CANLog
    {
        readonly TextWriter writer;

        internal CANLog(TextWriter writer)
        {
            this.writer = writer;
        }

        internal void Add(bool transmitted, Message message)
        {
            // The listen loop and the caller's thread may both log at once.
            lock (writer)
            {
                writer.WriteLine($"{(transmitted ? "Tx" : "Rx")} {message.ArbId:X3} {BitConverter.ToString(message.Data).Replace('-', ' ')}");
            }
        }
    }
}
