/*
 * The outcome of receiving streamed data: it either succeeded or was too slow.
 */
namespace LiveView.Logic.Broadcast.Streaming
{
    public enum DataReceivedResult
    {
        Succeed,
        TooSlow,
    }
}
