/*
 * The roles an expert can hold in a queue, numbered 0 to 2: Agent, Reviewer and Manager.
 */
using System.Collections.Generic;

namespace DataLayer.DTOs.Queue
{
    public enum QueueExpertRole
    {
        Agent,
        Reviewer,
        Manager
    }
}
