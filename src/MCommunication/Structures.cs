using System.Runtime.InteropServices;

namespace MCommunication
{
    #region Helper Enums

    internal enum UDSStatus
    {
        /// <summary>
        /// Zero is GenericFailure, so a default UDSStatus reads as a failure.
        /// </summary>
        GenericFailure = 0,
        NotConnected,
        FailedTransmit,
        PositiveResponse,
        PendingResponse,
        NegativeResponse,
        TimedOut,
        FailedToSetMsgFilter,
        FailedToAcquireChannelLock,
    }

    internal enum ConnStatus
    {
        Disconnected = 0,
        Connected,
    }

    internal enum WJ2534MessageType
    {
        UDSTransmit = 1,
        UDSRequest = 2,
        StartPeriodicMessage = 3,
        StopPeriodicMessage = 4,
        ReadVBATT = 5,
        SetSTMIN = 6,
    }

    #endregion

    #region Helper Types

    /// <summary>
    /// Whether a filter or periodic message was started, and the id the adapter gave it.
    /// </summary>
    internal class FilterIdResult
    {
        internal bool Success;
        internal uint Id;
    }

    internal class Message
    {
        internal uint ArbId;
        internal byte[] Data;
    }

    internal class UDSRequest
    {
        internal int TxArbId;
        internal int RxArbId;
        internal byte[] Data;
    }

    internal class UDSResponse
    {
        internal UDSStatus Status;
        internal byte[] Data = new byte[0];
    }

    #endregion
}

namespace MCommunication
{
    /// <summary>
    /// Structure used to communicate to J2534 library
    /// </summary>
    internal struct PASSTHRU_MSG
    {
        internal uint ProtocolID;             // type of message being tx or rx
        internal uint RxStatus;               // Rx messages only
        internal uint TxFlags;                // Tx messages only
        internal uint Timestamp;              // Rx messages only
        internal uint DataSize;
        internal uint ExtraDataIndex;
        /// <summary>
        /// Data is always 4128 bytes inline to keep the marshalled layout fixed. DataSize says how
        /// many bytes are used.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4128)]
        internal byte[] Data;
    }
}
