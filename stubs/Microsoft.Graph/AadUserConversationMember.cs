// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
namespace Microsoft.Graph
{
    /// <summary>A team member who is an Azure AD user (bound with "user@odata.bind").</summary>
    public class AadUserConversationMember : ConversationMember
    {
        public AadUserConversationMember()
        {
            ODataType = "#microsoft.graph.aadUserConversationMember";
        }
    }
}
