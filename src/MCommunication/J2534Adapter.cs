/*
 * Serializes every adapter call on one channel lock and turns each subclass's single steps into
 * the public calls. Each public method runs its step through Locked on a worker thread. Locked
 * waits for the lock and runs the step; when the step throws, it writes the message and marks the
 * adapter lost. Lost moves ConnectStatus to Disconnected and raises DisconnectEvent once until the
 * next connect. OpenAndConnect can start a listen loop that, while connected, reads the battery
 * voltage and polls for traffic about every 100 ms. Sends and receives pass through Logged to
 * whichever CAN log is attached at that moment.
 */
using System;
using System.Buffers.Binary;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace MCommunication
{
    /// <summary>
    /// What both adapters share; each supplies the single steps over its own link.
    /// </summary>
    internal abstract class J2534Adapter : IJ2534
    {
        // How long a call that names no timeout waits for the channel lock.
        protected const int LockTimeout_mS = 1000;

        protected readonly MUtils.ConsoleAccess console;
        /// <summary>
        /// Read by the subclasses when they build messages and connect; SwitchProtocol changes it
        /// under the lock, just before Reconnect.
        /// </summary>
        protected uint protocol;
        readonly object channelLock = new object();
        MTuner.CANLog canLog;
        /// <summary>
        /// Read without the lock by CheckIsConnected, CommunicateUDS and Lost; every write goes
        /// through ConnectStatus so that PropertyChanged is raised.
        /// </summary>
        ConnStatus connectStatus;

        public event Action DisconnectEvent;
        public event PropertyChangedEventHandler PropertyChanged;

        protected J2534Adapter(uint protocol, MUtils.ConsoleAccess console)
        {
            this.protocol = protocol;
            this.console = console;
        }

        public ConnStatus ConnectStatus
        {
            get { return connectStatus; }
            // Raises PropertyChanged on every assignment, even when the value does not change.
            private set
            {
                connectStatus = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConnectStatus)));
            }
        }

        protected abstract bool Open();
        protected abstract void Close();
        protected abstract uint? ReadVBatt();
        protected abstract bool SetSTmin(uint stMin);
        // One try at sending; rx is the id a reply is awaited from, or null.
        protected abstract bool Write(uint tx, uint? rx, byte[] data, int timeout_mS);
        // The next message from rx, or null when none came within the timeout.
        protected abstract Message Receive(uint rx, int timeout_mS);
        protected abstract FilterIdResult StartFilter(uint tx, uint rx);
        protected abstract bool StopFilter(uint filterId);
        protected abstract FilterIdResult StartPeriodic(uint canID, byte[] data, int timeInterval);
        protected abstract bool StopPeriodic(uint msgId);
        public abstract string GetCurrentNetwork();

        // Connects again after the protocol changed.
        protected virtual bool Reconnect()
        {
            return true;
        }

        // Run by the listen loop whenever no call holds the channel.
        protected virtual bool Poll()
        {
            return true;
        }

        /// <summary>
        /// Runs body on a worker thread under the channel lock; failed when the lock is not free in
        /// time, or when the link throws: then the adapter is lost.
        /// </summary>
        protected Task<T> Locked<T>(int timeout_mS, T failed, Func<T> body)
        {
            return Task.Run(() =>
            {
                // With timeout 0, which the listen loop passes, the body is skipped at once while
                // another call holds the lock, and the caller just gets failed.
                if (!Monitor.TryEnter(channelLock, timeout_mS))
                {
                    return failed;
                }
                try
                {
                    return body();
                }
                catch (Exception e)
                {
                    // Any exception from the link counts as a lost adapter, not only a failed
                    // call, so the listen loop and later callers see Disconnected.
                    console.WriteLine(e.Message);
                    Lost();
                    return failed;
                }
                finally
                {
                    Monitor.Exit(channelLock);
                }
            });
        }

        protected bool Fail(string why)
        {
            console.WriteLine(why);
            return false;
        }

        void Lost()
        {
            // Keeps DisconnectEvent from firing twice, e.g. when J2534DisconnectAndClose follows a
            // failed battery check.
            if (connectStatus == ConnStatus.Disconnected)
            {
                return;
            }
            ConnectStatus = ConnStatus.Disconnected;
            DisconnectEvent?.Invoke();
        }

        // Hands a sent or received message to the CAN log.
        protected Message Logged(bool transmitted, uint arbId, byte[] data)
        {
            Message message = new Message { ArbId = arbId, Data = data };
            canLog?.Add(transmitted, message);
            return message;
        }

        /// <summary>
        /// Tries Write up to retryCount times and logs the message as sent once, on the first
        /// success; a retryCount of 0 or less sends nothing and returns false. E.g. with 3, two
        /// failed writes and then a good one give a single Tx log line.
        /// </summary>
        bool Send(uint tx, uint? rx, byte[] data, int retryCount, int timeout_mS)
        {
            for (int i = 0; i < retryCount; i++)
            {
                if (Write(tx, rx, data, timeout_mS))
                {
                    Logged(true, tx, data);
                    return true;
                }
            }
            return false;
        }

        public Task<bool> OpenAndConnect(bool startListenThread)
        {
            return Locked(LockTimeout_mS, false, () =>
            {
                if (!Open())
                {
                    return false;
                }
                ConnectStatus = ConnStatus.Connected;
                if (startListenThread)
                {
                    // Not awaited. Its first CheckIsConnected waits for this same lock, which is
                    // freed when this body returns.
                    Task.Run(Listen);
                }
                return true;
            });
        }

        /// <summary>
        /// Ends at the first check that finds the adapter not connected, after a failed battery
        /// read or J2534DisconnectAndClose.
        /// </summary>
        async Task Listen()
        {
            while (await CheckIsConnected())
            {
                // Lock timeout 0: a round in which a caller holds the channel skips Poll instead
                // of waiting.
                await Locked(0, false, Poll);
                await Task.Delay(100);
            }
        }

        public async Task<bool> CheckIsConnected()
        {
            await Locked(LockTimeout_mS, false, () =>
            {
                // A missing battery reading is taken to mean the link is gone; when the status is
                // already Disconnected, the read is skipped.
                if (connectStatus == ConnStatus.Connected && ReadVBatt() == null)
                {
                    Lost();
                }
                return true;
            });
            // A failed check has marked the adapter lost; a busy channel leaves the status as it is.
            return connectStatus == ConnStatus.Connected;
        }

        /// <summary>
        /// Takes the lock on the calling thread with no timeout, so a call in progress finishes
        /// first; the event is then raised synchronously on this thread.
        /// </summary>
        public void J2534DisconnectAndClose()
        {
            lock (channelLock)
            {
                Close();
                Lost();
            }
        }

        public void SubscribeDisconnectEvent(Action function)
        {
            DisconnectEvent += function;
        }

        public Task<double> GetBatteryVoltage()
        {
            // Millivolts to volts: 12600 gives 12.6. A failed read gives 0, and so does a busy
            // channel.
            return Locked(LockTimeout_mS, 0.0, () => ReadVBatt() / 1000.0 ?? 0);
        }

        public Task<bool> SetInterframeDelay(uint stMin)
        {
            return Locked(LockTimeout_mS, false, () => SetSTmin(stMin));
        }

        // The ISO 15765-2 STmin byte in ms: 0x00-0x7F that many, 0xF1-0xF9 tenths, any other as 0x7F.
        public double STminToInterframeDelay(uint stMin)
        {
            // E.g. 0xF3 gives (0xF3 - 0xF0) / 10.0 = 0.3; 0x05 gives 5; 0xF0 and 0xFA fall through
            // to Math.Min and give 127.
            if (stMin >= 0xF1 && stMin <= 0xF9)
            {
                return (stMin - 0xF0) / 10.0;
            }
            return Math.Min(stMin, 0x7F);
        }

        public uint ToUInt32BigEndian(byte[] data, int index)
        {
            // Reads the four bytes from index on; fewer than four remaining throws. E.g. 00 00 07
            // E8 at index 0 gives 0x7E8.
            return BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(index));
        }

        public Task<FilterIdResult> StartMsgFilter(int txArbId, int rxArbId)
        {
            return Locked(LockTimeout_mS, new FilterIdResult(), () => StartFilter((uint)txArbId, (uint)rxArbId));
        }

        public Task<bool> StopMsgFilter(uint filterId)
        {
            return Locked(LockTimeout_mS, false, () => StopFilter(filterId));
        }

        public Task<FilterIdResult> StartPeriodicMessage(uint canID, byte[] txData, int timeInterval)
        {
            return Locked(LockTimeout_mS, new FilterIdResult(), () => StartPeriodic(canID, txData, timeInterval));
        }

        public Task<bool> StopPeriodicMessage(uint filterId)
        {
            return Locked(LockTimeout_mS, false, () => StopPeriodic(filterId));
        }

        public Task<bool> SendMsg(int txArbId, byte[] txData, int retryCount = 3, int timeout_mS = 500)
        {
            // timeout_mS bounds both the wait for the lock and each write try, so one call can
            // take the lock wait plus retryCount writes.
            return Locked(timeout_mS, false, () => Send((uint)txArbId, null, txData, retryCount, timeout_mS));
        }

        public Task<Message> SendMsgGetResponse(int txArbId, int rxArbId, byte[] txData, int retryCount = 3, int timeout_mS = 500)
        {
            // Receive runs only after a send succeeded; otherwise the result is null.
            return Locked(timeout_mS, null, () =>
                Send((uint)txArbId, (uint)rxArbId, txData, retryCount, timeout_mS) ? Receive((uint)rxArbId, timeout_mS) : null);
        }

        public Task<UDSResponse> CommunicateUDS(UDSRequest udsRequest, int timeout_mS)
        {
            // Checked before taking the lock, so a call while not connected returns at once
            // without touching the link.
            if (connectStatus != ConnStatus.Connected)
            {
                return Task.FromResult(new UDSResponse { Status = UDSStatus.NotConnected });
            }
            uint tx = (uint)udsRequest.TxArbId, rx = (uint)udsRequest.RxArbId;
            // Filter start, send, reads and filter stop all run in one hold of the lock, so no
            // other call can take these replies or change the filter in between.
            return Locked(timeout_mS, new UDSResponse { Status = UDSStatus.FailedToAcquireChannelLock }, () =>
            {
                FilterIdResult filter = StartFilter(tx, rx);
                if (!filter.Success)
                {
                    return new UDSResponse { Status = UDSStatus.FailedToSetMsgFilter };
                }
                UDSResponse response = new UDSResponse { Status = UDSStatus.FailedTransmit };
                if (Send(tx, rx, udsRequest.Data, 1, timeout_mS))
                {
                    response.Status = UDSStatus.TimedOut;
                    // 7F <sid> 78 asks for patience: the wait starts again.
                    for (Message reply; response.Status is UDSStatus.TimedOut or UDSStatus.PendingResponse
                        && (reply = Receive(rx, timeout_mS)) != null;)
                    {
                        // Each reply replaces Data, so the response carries the last reply read.
                        response.Data = reply.Data;
                        // Positive needs the request's service id plus 0x40: 22 F1 90 answered by
                        // 62 F1 90. A pending reply followed by silence leaves PendingResponse,
                        // not TimedOut, and an empty reply gives GenericFailure.
                        response.Status = reply.Data switch
                        {
                            [0x7F, _, 0x78, ..] => UDSStatus.PendingResponse,
                            [0x7F, ..] => UDSStatus.NegativeResponse,
                            [var sid, ..] when sid == udsRequest.Data[0] + 0x40 => UDSStatus.PositiveResponse,
                            _ => UDSStatus.GenericFailure,
                        };
                    }
                }
                // Runs whether or not the send and reads worked; its result is not checked.
                StopFilter(filter.Id);
                return response;
            });
        }

        public Task SwitchProtocol(uint _protocol)
        {
            return Locked(LockTimeout_mS, false, () =>
            {
                // Set first so that the subclass reconnects on the new protocol; the base
                // Reconnect does nothing and returns true.
                protocol = _protocol;
                return Reconnect();
            });
        }

        public void AttachCANLogger(MTuner.CANLog canLog)
        {
            this.canLog = canLog;
        }

        public void DetachCANLogger()
        {
            canLog = null;
        }
    }
}
