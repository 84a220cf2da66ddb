/*
 * J2534 chooses a wireless or wired pass-thru implementation once, in its constructor, and
 * forwards each public member and event subscription shown here to that object without changing
 * the arguments or results. It also gathers the constants, native entry-point declarations and
 * error codes that those implementations share. The nested Ioctl helpers are separate from that
 * forwarding path: they call PassThruIoctl on the native library directly, and each one reduces
 * the returned status to a bool.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
namespace MCommunication
{
    class J2534 : IJ2534, INotifyPropertyChanged
    {
        /// <summary>
        /// Assigned exactly once in the constructor, and every forwarded call goes through it.
        /// Because the field is readonly, changing between wireless and wired means building a new
        /// J2534.
        /// </summary>
        readonly IJ2534 _impl;
        /// <summary>
        /// Records which implementation the constructor chose.
        /// </summary>
        bool wireless;

        // These are the I/O control Command IDs.
        #region IOCommandID

        // READ_PROG_VOLTAGE declaration
        #region ReadProgrammingVoltage
        internal const uint READ_PROG_VOLTAGE = 0x0000000E;
        #endregion
        // END READ_PROG_VOLTAGE declaration

        #endregion

        // These are the protocol IDs
        #region ProtocolIDs
        internal const uint J1850VPW = 0x00000001;
        internal const uint J1850PWM = 0x00000002;
        internal const uint ISO9141 = 0x00000003;
        internal const uint ISO14230 = 0x00000004;
        internal const uint CAN = 0x00000005;
        internal const uint ISO15765 = 0x00000006;
        #endregion

        // These are the transmit message flags.
        #region TransmitMessageFlags
        // Data included in this transmitted message is of an extended address type (i.e., the first byte of data is the extended address byte)
        internal const uint TX_MSG_TYPE = 0x00000001;

        // Set if a start of message indication is desired
        internal const uint START_OF_MESSAGE = 0x00000002;

        /// <summary>
        /// Has the same bit value as START_OF_MESSAGE, so the two cannot be told apart from the
        /// flags value alone.
        /// </summary>
        internal const uint ISO15765_FIRST_FRAME = 0x00000002;

        // End of J2534 transmit flags.
        #endregion

        // These are the receive message flags.
        #region ReceiveMessageFlags
        internal const uint RX_BREAK = 0x00000004;
        /// <summary>
        /// Listed among the receive flags, so it is tested on messages that are read, not set on
        /// messages that are sent.
        /// </summary>
        internal const uint TX_DONE = 0x00000008;
        internal const uint ISO15765_PADDING_ERROR = 0x00000010;

        /// <summary>
        /// Has the same value as ISO15765_ADDR_TYPE, so a test with either constant checks the same
        /// bit.
        /// </summary>
        internal const uint ISO15765_EXT_ADDR = 0x00000080;

        // Extended Addressing
        internal const uint ISO15765_ADDR_TYPE = 0x00000080;
        #endregion

        // These are other flags.
        #region Others
        internal const uint CAN_29BIT_ID = 0x00000100;
        internal const uint ISO9141_NO_CHECKSUM = 0x00000200;
        internal const uint CAN_ID_BOTH = 0x00000800;
        internal const uint ISO9141_K_LINE_ONLY = 0x00001000;
        /// <summary>
        /// Occupies the top nibble, well away from the other flag bits, so it can be combined with
        /// any of them without overlap.
        /// </summary>
        internal const uint SNIFF_MODE = 0x10000000;

        /// <summary>
        /// These flags are single bits and are meant to be ORed together. For example, CAN_29BIT_ID
        /// | ISO15765_FRAME_PAD gives 0x100 | 0x40 = 0x140.
        /// </summary>
        internal const uint ISO15765_FRAME_PAD = 0x00000040;
        #endregion

        // Message filter constants
        #region MsgFilter
        internal const uint PASS_FILTER = 0x00000001;
        /// <summary>
        /// The filter constants are separate values, not bits: exactly one of 1, 2 or 3 goes into
        /// the FilterType argument of PassThruStartMsgFilter, and they are never ORed.
        /// </summary>
        internal const uint BLOCK_FILTER = 0x00000002;
        internal const uint FLOW_CONTROL_FILTER = 0x00000003;
        #endregion

        //PassThruDisconnect(ulong ChannelID)
        [DllImport("op20pt32.dll")]
        internal static extern uint PassThruDisconnect(uint ChannelID);
        //PassThruClose(unsigned long DeviceID)
        [DllImport("op20pt32.dll")]
        internal static extern uint PassThruClose(uint DeviceID);

        //PassThruIoctl (ulong DeviceID, ulong ulIoctlID, void *pInput, void *pOutput)
        [DllImport("op20pt32.dll")]
        internal static extern uint PassThruIoctl(uint DeviceID, uint IoctlID, IntPtr pInput, ref uint pOutput);

        //PassThruReadVersion(unsigned long DeviceID, char *pFirmwareVersion, char *pDllVersion, char *pApiVersion)
        [DllImport("op20pt32.dll")]
        internal static extern uint PassThruReadVersion(uint DeviceID, [Out] char[] FirmwareVersion, [Out] char[] DllVer, [Out] char[] ApiVersion);


        //PassThruOpen(void *pName, ulong *pDeviceID)
        [DllImport("op20pt32.dll")]    
        internal static extern uint PassThruOpen(char pName, ref uint pDeviceID);
 
        //PassThruConnect(ulong DeviceID, ulong ProtocolID, ulong Flags, ulong Baudrate, ulong *pChannelID)
        [DllImport("op20pt32.dll")]
        internal static extern uint PassThruConnect(uint DeviceID, uint ProtocolID, uint Flags, uint Baudrate, ref uint pChannelID);

        //PassThruWriteMsgs(ulong ChannelID, PASSTHRU_MSG *pMsg, ulong *pNumMsgs, ulong Timeout)
        [DllImport("op20pt32.dll")]
        internal static extern uint PassThruWriteMsgs(uint ChannelID, ref PASSTHRU_MSG pMsg, ref uint pNumMsgs, uint Timeout);


        //PassThruStartPeriodicMsg(ulong ChannelID, PASSTHRU_MSG *pMsg, ulong *pMsgID, ulong TimeInterval)
        [DllImport("op20pt32.dll")]
        internal static extern uint PassThruStartPeriodicMsg(uint ChannelID, ref PASSTHRU_MSG pMsg, ref uint pMsgID, uint TimeInterval);

        //PassThruStopPeriodicMsg(ulong ChannelID, ulong MsgID)
        [DllImport("op20pt32.dll")]
        internal static extern uint PassThruStopPeriodicMsg(uint ChannelID, uint MsgID);

        //PassThruGetLastError(char *pErrorDescription)
        [DllImport("op20pt32.dll")]
        internal static extern uint PassThruGetLastError(StringBuilder pErrorDescription);


        //PassThruReadMsgs(unsigned long ChannelID, PASSTHRU_MSG *pMsg, unsigned long *pNumMsgs, unsigned long Timeout)
        [DllImport("op20pt32.dll")]
        internal static extern uint PassThruReadMsgs(uint ChannelID, ref PASSTHRU_MSG pMsg, ref uint pNumMsgs, uint Timeout);

        //PassThruStartMsgFilter(unsigned long ChannelID, unsigned long FilterType, PASSTHRU_MSG *pMaskMsg,PASSTHRU_MSG *pPatternMsg, PASSTHRU_MSG *pFlowControlMsg, unsigned long *pMsgID)
        [DllImport("op20pt32.dll")]
        internal static extern uint PassThruStartMsgFilter(uint ChannelID, uint FilterType, ref PASSTHRU_MSG pMaskMsg, ref PASSTHRU_MSG pPatternMsg, ref PASSTHRU_MSG pFlowControlMsg, ref uint pMsgID);

        //PassThruStopMsgFilter(ulong ChannelID, ulong MsgID)
        [DllImport("op20pt32.dll")]
        internal static extern uint PassThruStopMsgFilter(uint ChannelID,uint MsgID);

        //PassThruSetProgrammingVoltage(unsigned long DeviceID, unsigned long PinNumber, unsigned long Voltage)
        [DllImport("op20pt32.dll")]
        internal static extern uint PassThruSetProgrammingVoltage(uint DeviceID, uint pinNumber, uint voltage);

        // END J2534 dll functions and structs

        public event Action DisconnectEvent
        {
            // The handler is attached straight to the implementation's event, so it fires whenever
            // that object raises the event, and this wrapper never raises it itself.
            add { _impl.DisconnectEvent += value; }
            remove { _impl.DisconnectEvent -= value; }
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            // Because the handler lives on the inner object, the sender that handlers receive is
            // whatever the implementation passes when it raises the event, not necessarily this
            // wrapper.
            add { _impl.PropertyChanged += value; }
            remove { _impl.PropertyChanged -= value; }
        }

        /// <summary>
        /// The protocol goes to both implementations, while preferredNetwork is used only by the
        /// wireless one and is ignored when wireless is false.
        /// </summary>
        public J2534(uint protocol, bool wireless, MUtils.ConsoleAccess console, string preferredNetwork = null)
        {
            this.wireless = wireless;
            if (wireless)
            {
                _impl = new WirelessJ2534(protocol, console, preferredNetwork);
                // Returning here keeps the wired assignment below from running and replacing the
                // wireless implementation just created.
                return;
            }
            _impl = new WiredJ2534(protocol, console);
        }

        public string GetCurrentNetwork()
        {
            return _impl.GetCurrentNetwork();
        }

        public ConnStatus ConnectStatus
        {
            get { return _impl.ConnectStatus; }
        }

        /// <summary>
        /// This and the members after it forward to the implementation, so their behaviour, timing
        /// and failure handling all come from it.
        /// </summary>
        public Task<bool> SetInterframeDelay(uint stMin)
        {
            return _impl.SetInterframeDelay(stMin);
        }

        public double STminToInterframeDelay(uint stMin)
        {
            return _impl.STminToInterframeDelay(stMin);
        }

        public Task<bool> OpenAndConnect(bool startListenThread)
        {
            return _impl.OpenAndConnect(startListenThread);
        }

        public uint ToUInt32BigEndian(byte[] data, int index)
        {
            return _impl.ToUInt32BigEndian(data, index);
        }

        public void SubscribeDisconnectEvent(Action function)
        {
            _impl.SubscribeDisconnectEvent(function);
        }

        public Task<bool> StopMsgFilter(uint filterId)
        {
            return _impl.StopMsgFilter(filterId);
        }

        public Task<FilterIdResult> StartMsgFilter(int txArbId, int rxArbId)
        {
            return _impl.StartMsgFilter(txArbId, rxArbId);
        }

        /// <summary>
        /// The defaults (3 retries, 500 ms) are applied at this layer and handed on unchanged, so a
        /// caller that omits them gets these values whatever defaults the implementation has.
        /// </summary>
        public Task<bool> SendMsg(int txArbId, byte[] txData, int retryCount = 3, int timeout_mS = 500)
        {
            return _impl.SendMsg(txArbId, txData, retryCount, timeout_mS);
        }

        public Task<Message> SendMsgGetResponse(int txArbId, int rxArbId, byte[] txData, int retryCount = 3, int timeout_mS = 500)
        {
            return _impl.SendMsgGetResponse(txArbId, rxArbId, txData, retryCount, timeout_mS);
        }

        /// <summary>
        /// Unlike SendMsg, this method has no default timeout, so every caller must supply one.
        /// </summary>
        public Task<UDSResponse> CommunicateUDS(UDSRequest udsRequest, int timeout_mS)
        {
            return _impl.CommunicateUDS(udsRequest, timeout_mS);
        }

        public Task<FilterIdResult> StartPeriodicMessage(uint canID, byte[] txData, int timeInterval)
        {
            return _impl.StartPeriodicMessage(canID, txData, timeInterval);
        }

        public Task<bool> StopPeriodicMessage(uint filterId)
        {
            return _impl.StopPeriodicMessage(filterId);
        }

        public Task<double> GetBatteryVoltage()
        {
            return _impl.GetBatteryVoltage();
        }

        public Task<bool> CheckIsConnected()
        {
            return _impl.CheckIsConnected();
        }

        public void AttachCANLogger(MTuner.CANLog canLog)
        {
            _impl.AttachCANLogger(canLog);
        }

        public void DetachCANLogger()
        {
            _impl.DetachCANLogger();
        }

        /// <summary>
        /// Forwarded synchronously; any teardown the implementation does finishes, or is started,
        /// before this call returns.
        /// </summary>
        public void J2534DisconnectAndClose()
        {
            _impl.J2534DisconnectAndClose();
        }

        public Task SwitchProtocol(uint _protocol)
        {
            return _impl.SwitchProtocol(_protocol);
        }

        /// <summary>
        /// These helpers take raw device or channel IDs and call the native library directly,
        /// bypassing the chosen implementation and its connection state.
        /// </summary>
        internal static class Ioctl
        {
            /// <summary>
            /// Passed to the native SET_CONFIG call through StructureToPtr: a count followed by a
            /// pointer to an array of SConfig entries, the J2534 SCONFIG_LIST shape.
            /// </summary>
            internal struct SConfigList
            {
                internal uint Count { get; set; }
                internal IntPtr ListPtr { get; set; }
            }

            /// <summary>
            /// Each value is passed, cast to uint, as the IoctlID argument of PassThruIoctl.
            /// </summary>
            internal enum Command
            {
                GET_CONFIG = 0x01,
                SET_CONFIG = 0x02,
                READ_VBATT = 0x03,
                FIVE_BAUD_INIT = 0x04,
                FAST_INIT = 0x05,
                CLEAR_TX_BUFFER = 0x07,
                CLEAR_RX_BUFFER = 0x08,
                CLEAR_PERIODIC_MSGS = 0x09,
                CLEAR_MSG_FILTERS = 0x0A,
                CLEAR_FUNCT_MSG_LOOKUP_TABLE = 0x0B,
                ADD_TO_FUNCT_MSG_LOOKUP_TABLE = 0x0C,
                DELETE_FROM_FUNCT_MSG_LOOKUP_TABLE = 0x0D,
                READ_PROG_VOLTAGE = 0x0E
            }

            /// <summary>
            /// Parameter IDs placed in SConfig.Parameter; of these, only STMIN_TX is used by the
            /// helpers here.
            /// </summary>
            internal enum ConfigParameter
            {
                DATA_RATE = 0x01,
                LOOPBACK = 0x03,
                NODE_ADDRESS = 0x04,
                NETWORK_LINE = 0x05,
                P1_MIN = 0x06,
                P1_MAX = 0x07,
                P2_MIN = 0x08,
                P2_MAX = 0x09,
                P3_MIN = 0x0A,
                P3_MAX = 0x0B,
                P4_MIN = 0x0C,
                P4_MAX = 0x0D,
                W1 = 0x0E,
                W2 = 0x0F,
                W3 = 0x10,
                W4 = 0x11,
                W5 = 0x12,
                TIDLE = 0x13,
                TINIL = 0x14,
                TWUP = 0x15,
                PARITY = 0x16,
                BIT_SAMPLE_POINT = 0x17,
                SYNC_JUMP_WIDTH = 0x18,
                W0 = 0x19,
                T1_MAX = 0x1A,
                T2_MAX = 0x1B,
                T4_MAX = 0x1C,
                T5_MAX = 0x1D,
                ISO15765_BS = 0x1E,
                ISO15765_STMIN = 0x1F,
                DATA_BITS = 0x20,
                FIVE_BAUD_MOD = 0x21,
                BS_TX = 0x22,
                STMIN_TX = 0x23,
                T3_MAX = 0x24,
                ISO15765_WFT_MAX = 0x25
            }

            /// <summary>
            /// Two uints marshalled back to back, 8 bytes in all, describing one parameter/value
            /// pair of a SET_CONFIG list.
            /// </summary>
            internal struct SConfig
            {
                internal uint Parameter;
                internal uint Value;
            }
            #region IOctl Functions

            // IOCTL CLEAR_RX_BUFFER
            internal static bool ClearReceiveBuffer(uint channelId)
            {
                bool successFlag = true;
                // Not read afterwards; it exists only because the declared signature requires a
                // ref uint output.
                uint pOutput = 0;
                // if IoctlCommand is CLEAR_RX_BUFFER, pInput should be null
                if (PassThruIoctl(channelId, (uint)Command.CLEAR_RX_BUFFER, IntPtr.Zero, ref pOutput) != (uint)J2534Err.STATUS_NOERROR)
                {
                    successFlag = false;
                }
                return successFlag;
            }

            // IOCTL SET_CONFIG (STMIN_TX)
            internal static bool SetTxInterFrameDelay(uint channelId, uint delayMs)
            {
                // Builds two unmanaged blocks, an SConfig and then a list that points at it,
                // passes the list to SET_CONFIG, and frees both blocks afterwards.
                bool successFlag = true;

                // For example, delayMs = 10 gives Parameter 0x23 (STMIN_TX) and Value 10, and the
                // value goes to the device unchanged.
                SConfig SConfigParam = new SConfig { Parameter = (uint)ConfigParameter.STMIN_TX, Value = delayMs };
                // Marshal.SizeOf is 8 here, one uint for the parameter and one for the value.
                IntPtr tmpSConfigParam = Marshal.AllocHGlobal(Marshal.SizeOf(SConfigParam));
                // fDeleteOld is false because the block was just allocated and holds no earlier
                // structure to clean up.
                Marshal.StructureToPtr(SConfigParam, tmpSConfigParam, false);
                SConfigList SConfigParamList = new SConfigList { Count = 1, ListPtr = tmpSConfigParam };
                // The size depends on the process's pointer width, because ListPtr is an IntPtr
                // that follows the count.
                IntPtr tmpSConfigParamList = Marshal.AllocHGlobal(Marshal.SizeOf(SConfigParamList));
                Marshal.StructureToPtr(SConfigParamList, tmpSConfigParamList, false);

                uint pOutput = 0;
                // The list pointer goes to the DLL, not the SConfig pointer, and the DLL reaches
                // the entry through ListPtr.
                if (PassThruIoctl(channelId, (uint)Command.SET_CONFIG, tmpSConfigParamList, ref pOutput) != (uint)J2534Err.STATUS_NOERROR)
                {
                    successFlag = false;
                }
                // The blocks are freed only after the call returns, because the DLL reads them
                // during the call. Both are freed whether or not the call succeeded.
                Marshal.FreeHGlobal(tmpSConfigParamList);
                Marshal.FreeHGlobal(tmpSConfigParam);
                return successFlag;
            }

            // IOCTL READ_VBATT
            internal static bool ReadBatteryVoltage(uint deviceId, ref uint voltage)
            {
                // Takes a device ID, not a channel ID. The reading is written into the caller's
                // ref argument, so voltage should be used only when this returns true.
                bool successFlag = true;
                if (PassThruIoctl(deviceId, (uint)Command.READ_VBATT, IntPtr.Zero, ref voltage) != (uint)J2534Err.STATUS_NOERROR)
                {
                    successFlag = false;
                }
                return successFlag;
            }

            #endregion
        }

        /// <summary>
        /// Values are cast to uint to compare with the raw status that the native functions return,
        /// and 0 alone means success.
        /// </summary>
        public enum J2534Err
        {
            STATUS_NOERROR = 0,
            ERR_NOT_SUPPORTED = 1,
            ERR_INVALID_CHANNEL_ID = 2,
            ERR_INVALID_PROTOCOL_ID = 3,
            ERR_NULL_PARAMETER = 4,
            ERR_INVALID_FLAGS = 6,
            ERR_FAILED = 7,
            ERR_DEVICE_NOT_CONNECTED = 8,
            ERR_TIMEOUT = 9,
            ERR_INVALID_MSG = 10,
            ERR_INVALID_TIME_INTERVAL = 11,
            ERR_EXCEEDED_LIMIT = 12,
            ERR_INVALID_MSG_ID = 13,
            ERR_DEVICE_IN_USE = 14,
            ERR_INVALID_IOCTL_ID = 15,
            ERR_BUFFER_EMPTY = 16,
            ERR_BUFFER_FULL = 17,
            ERR_BUFFER_OVERFLOW = 18,
            ERR_PIN_INVALID = 19,
            ERR_CHANNEL_IN_USE = 20,
            ERR_MSG_PROTOCOL_ID = 21,
            ERR_INVALID_FILTER_ID = 22,
            ERR_NO_FLOW_CONTROL = 23,
            ERR_NOT_UNIQUE = 24,
            ERR_INVALID_BAUDRATE = 25,
            ERR_INVALID_DEVICE_ID = 26
        }
    }
}
