/*
 * Maps one row of dbo.QueueSchedules for LINQ to SQL: a generated key, a required integer
 * ScheduleMode, and a nullable On and Off DateTime for each weekday. A null time is stored as SQL
 * NULL. The class declares no association properties, so no other entity reaches a schedule
 * through this type.
 */
using System;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.QueueSchedules")]
    public partial class QueueSchedule
    {
        /// <summary>
        /// AutoSync.OnInsert copies the identity value the database assigns back into this property
        /// after an insert, so it reads 0 until then.
        /// </summary>
        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int QueueScheduleID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int ScheduleMode { get; set; }

        /// <summary>
        /// Column sets no Name here or on the other day columns, so each property maps to a column
        /// of the same name, and renaming a property changes the column it reads and writes.
        /// </summary>
        [Column(DbType = "DateTime")]
        public DateTime? MondayOn { get; set; }

        [Column(DbType = "DateTime")]
        public DateTime? MondayOff { get; set; }

        [Column(DbType = "DateTime")]
        public DateTime? TuedayOn { get; set; }

        [Column(DbType = "DateTime")]
        public DateTime? TuesdayOff { get; set; }

        [Column(DbType = "DateTime")]
        public DateTime? WednesdayOn { get; set; }

        [Column(DbType = "DateTime")]
        public DateTime? WednesdayOff { get; set; }

        [Column(DbType = "DateTime")]
        public DateTime? ThursdayOn { get; set; }

        [Column(DbType = "DateTime")]
        public DateTime? ThursdayOff { get; set; }

        [Column(DbType = "DateTime")]
        public DateTime? FridayOn { get; set; }

        [Column(DbType = "DateTime")]
        public DateTime? FridayOff { get; set; }

        [Column(DbType = "DateTime")]
        public DateTime? SaturdayOn { get; set; }

        [Column(DbType = "DateTime")]
        public DateTime? SaturdayOff { get; set; }

        [Column(DbType = "DateTime")]
        public DateTime? SundayOn { get; set; }

        [Column(DbType = "DateTime")]
        public DateTime? SundayOff { get; set; }
    }
}
