/*
 * Carries one integer property, longPollInterval, and nothing else.
 */
namespace ChimeSH.Model.Admin
{
    public class LongPollIntervalModel
    {
        public int longPollInterval { get; set; }
    }
}
