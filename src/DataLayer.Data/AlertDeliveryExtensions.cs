using System;
using Nito.AsyncEx;

namespace DataLayer.Data
{
    /// <summary>
    /// Treats any delivery with a DeliveryTime as sent, whatever its DeliverAfter.
    /// </summary>
    public static class AlertDeliveryExtensions
    {
        /// <summary>
        /// Indicates whether the delivery can be sent
        /// </summary>
        /// <param name="ad">an alert delivery</param>
        /// <returns>
        /// true when the delivery has not been delivered and it's after the delivery after time
        /// </returns>
        public static bool DueToBeDelivered(this AlertDelivery ad)
        {
            // A delivered row is never due again, however far past DeliverAfter the clock is.
            return (!ad.DeliveryTime.HasValue &&
                    ad.DeliverAfter <= DateTime.UtcNow);
        }

        public static bool IsUnsent(this AlertDelivery ad)
        {
            return !ad.DeliveryTime.HasValue;
        }
    }
}
