/*
 * Expert state within a queue, with fixed numbers: QueueOffline -1, Disabled 0 and Enabled 1.
 */
namespace DataLayer.DTOs.Expert
{
    public enum QueueExpertDisabledState
    {
        QueueOffline = -1,
        Disabled = 0,
        Enabled = 1
    }
}
