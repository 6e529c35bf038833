using Chime.Enums;
using ChimeSH.Model.Utility;
using QueueBot.Interfaces;

namespace ChimeSH.Model.User
{
    /// <summary>
    /// The signed-in user as /User reports it: an agent of the expert pool or a guest.
    /// </summary>
    public class UserData
    {
        /// <summary>
        /// -1 marks a user with no expert id, and FromGuest leaves it that way.
        /// </summary>
        public int Id { get; set; } = -1;
        public string LoginName { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public bool IsAgent { get; set; }
        public bool IsAdmin { get; set; }
        /// <summary>
        /// Guests keep None, because only FromAgent sets a presence.
        /// </summary>
        public PresenceAvailability Presence { get; set; } = PresenceAvailability.None;

        public static UserData FromAgent(IExpert expert)
        {
            // IsAgent is set true only here, and DisplayName comes from ExpertDN.
            return new UserData
            {
                Id = expert.ID,
                LoginName = expert.LoginName,
                DisplayName = expert.ExpertDN,
                Email = expert.Email,
                FirstName = expert.FirstName,
                LastName = expert.LastName,
                IsAgent = true,
                IsAdmin = expert.IsAdmin,
                Presence = expert.PresenceState
            };
        }

        /// <summary>A user who is not an expert, with the name and e-mail the directory has for him.</summary>
        public static UserData FromGuest(string username)
        {
            var directory = new SeekerInformation(username);
            // Trim drops the joining space when a part is missing, so "Ann" and "" give "Ann". If
            // both are empty, the login name is used instead.
            var name = (directory.firstName + " " + directory.lastName).Trim();
            return new UserData
            {
                LoginName = username,
                DisplayName = string.IsNullOrEmpty(name) ? username : name,
                Email = directory.email,
                FirstName = directory.firstName,
                LastName = directory.lastName
            };
        }
    }
}
