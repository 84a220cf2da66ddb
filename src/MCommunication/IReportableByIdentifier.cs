namespace MCommunication
{
    /// <summary>
    /// Common properties for Report fields that are read from the vehicle
    /// and are identified by identifier(s).
    /// </summary>
    internal interface IReportableByIdentifier
    {
        /// <summary>
        /// Writable so the reading code can record whether the read succeeded.
        /// </summary>
        bool IsReadSuccessful { get; set; }
        string GetString();
        string GetByteString();
    }
}
