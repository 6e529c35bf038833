/*
 * Integer schedule mode codes, kept as constants instead of an enum: Availability is 0 and
 * Scheduled is 1.
 */
namespace DataLayer.DTOs
{
    public static class ScheduleModes
    {
        public const int Availability = 0;

        public const int Scheduled = 1;
    }
}
