using System;
using System.Collections.Generic;

namespace Chime.IPC
{
    public static class QueueAvailabilityMap
    {
        //NOTE: queueid should be the key
        private static readonly Dictionary<int, Boolean> QueueAvailabilities = new Dictionary<int, bool>();

        public static void Update(int queueId, bool availability)
        {
            QueueAvailabilities[queueId] = availability;
        }

        public static bool GetAvailability(int queueId)
        {
            if (QueueAvailabilities.TryGetValue(queueId, out bool status))
                return status;

            return false;
        }
    }
}
