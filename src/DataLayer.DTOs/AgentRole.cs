/*
 * Agent roles numbered 0 to 2, in the same order as QueueExpertRole.
 */
namespace DataLayer.DTOs
{
    public enum AgentRole
    {
        Agent,
        Reviewer,
        Manager
    }
}
