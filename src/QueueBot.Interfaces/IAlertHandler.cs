/*
 * Contract for an alert handler that starts asynchronously, exposes its alert wrapper and raises
 * AlertSent.
 */
using DataLayer.DTOs.Alert;
using System;
using System.Threading.Tasks;

namespace QueueBot.Interfaces
{
    public interface IAlertHandler
    {
        event EventHandler<AlertSentArgs> AlertSent;

        AlertIMAndTiming AlertWrapper { get; }

        Task Start();
    }
}
