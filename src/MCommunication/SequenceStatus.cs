/*
 * Holds one mutable flag recording whether a sequence is active.
 */
namespace MCommunication
{
    class SequenceStatus
    {
        internal bool IsActive { get; set; }
    }
}
