/*
 * Basic expert identity fields (URI, DN, email, names, ID), which IExpert also carries.
 */
namespace QueueBot.Interfaces
{
    public interface ISysVarExpert
    {
        string Uri { get; }
        string ExpertDN { get; }
        string Email { get; }
        string LastName { get; }
        string FirstName { get; }
        int ID { get; }
    }
}
