/*
 * Declares the contract for a J2534 pass-through adapter connection: opening and closing it,
 * reporting connection status and disconnects, message filters, single and periodic CAN sends, UDS
 * request and response exchanges, battery voltage and CAN logging. Its only concrete types are the
 * result and request classes it shares with callers.
 */
using System;
using System.Threading.Tasks;
using System.ComponentModel;

namespace MCommunication
{
    internal interface IJ2534 : INotifyPropertyChanged
    {
        event Action DisconnectEvent;
        ConnStatus ConnectStatus { get; }

        Task<bool> SetInterframeDelay(uint stMin);
        double STminToInterframeDelay(uint stMin);
        Task<bool> OpenAndConnect(bool startListenThread);
        UInt32 ToUInt32BigEndian(byte[] data, int index);
        void SubscribeDisconnectEvent(Action function);
        Task<bool> StopMsgFilter(UInt32 filterId);
        /// <summary>
        /// The returned FilterIdResult.Id is a uint, the same type StopMsgFilter takes to remove
        /// that filter.
        /// </summary>
        Task<FilterIdResult> StartMsgFilter(int txArbId, int rxArbId);
        /// <summary>
        /// These default values are applied only when the call is made through an IJ2534-typed
        /// reference, since C# takes optional defaults from the call site's static type.
        /// </summary>
        Task<bool> SendMsg(int txArbId, byte[] txData, int retryCount = 3, int timeout_mS = 500);
        Task<Message> SendMsgGetResponse(int txArbId, int rxArbId, byte[] txData, int retryCount = 3, int timeout_mS = 500);
        Task<UDSResponse> CommunicateUDS(UDSRequest udsRequest, int timeout_mS);
        Task<FilterIdResult> StartPeriodicMessage(UInt32 canID, byte[] txData, int timeInterval);
        Task<bool> StopPeriodicMessage(UInt32 filterId);
        Task<double> GetBatteryVoltage();
        Task<bool> CheckIsConnected();
        void AttachCANLogger(MTuner.CANLog canLog);
        void DetachCANLogger();
        void J2534DisconnectAndClose();
        Task SwitchProtocol(uint _protocol);
        string GetCurrentNetwork();

    }
}
