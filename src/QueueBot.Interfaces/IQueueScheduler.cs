/*
 * Contract for a queue's schedule: start and stop, whether it is scheduled or should be offline,
 * and each weekday's interval.
 */
using System;
using System.Threading.Tasks;
using DataLayer.DTOs.Report;


namespace QueueBot.Interfaces
{
    public interface IQueueScheduler
    {
        bool Running { get; }
        bool IsScheduled { get; }
        bool ShouldBeOffline();

        Task Start();
        void Stop();


        DateTimeInterval GetScheduleForDay(DayOfWeek day);
    }
}
