/*
 * Pairs a start date with a list of alert delivery records.
 */
using System;
using System.Collections.Generic;

namespace DataLayer.DTOs.Alert
{
    public class AlertDeliveryStatRecord
    {
        public DateTime StartDate { get; set; }
        public List<AlertDeliveryRecord> DeliveryRecords { get; set; }
    }
}
