/*
 * Declares the directory operations the rest of Chime calls through one interface. They cover
 * looking up a user or their properties, searching users and groups, expanding group and team
 * members, adding a user to a team, and listing Teams channels and organization apps. Lookups and
 * searches take NameProperty values to say which attribute is matched and which is returned. Most
 * searches return tasks, while single lookups such as GetUser are synchronous.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Chime.DirectoryServices.GraphApi;
using Chime.Enums;
using Microsoft.Graph;

namespace Chime.DirectoryServices
{
    /// <summary>
    /// The directory Chime looks users, groups, teams and Teams apps up in (see <see cref="ADHelper.Get()"/>).
    /// </summary>
    public interface IDirectoryService
    {
        ADUser GetUser(string sipUri);

        string GetUserProperty(string name, NameProperty lookupProperty, NameProperty desiredProperty);

        Dictionary<string, string> GetUserProperty(string name, NameProperty lookupProperty, params NameProperty[] desiredProperties);

        byte[] GetImgThumbnail(string name, NameProperty lookupProp);

        Task<List<ADUser>> SearchUsers(string searchTerm);

        Task<List<string>> SearchUsers(string searchTerm, NameProperty lookupProperty, NameProperty desiredProperty);

        Task<IEnumerable<string>> SearchGroups(string searchTerm, NameProperty lookupProperty, NameProperty desiredProperty);

        /// <summary>
        /// The result dictionaries are keyed by NameProperty, which has no equality override.
        /// Callers must therefore index them with the same static instances they passed in.
        /// </summary>
        Task<IEnumerable<Dictionary<NameProperty, string>>> SearchGroups(string searchTerm, NameProperty lookupProperty, params NameProperty[] desiredProperties);

        Task<List<string>> GetGroupUserMembers(string groupName, NameProperty groupProperty, NameProperty desiredUserProperty);

        void ClearCache();

        Task<bool> TestConnection();

        Task<List<ADUser>> GetTeamMembers(string teamId);

        Task AddToTeam(string sipUri, string teamId);

        Task<List<TeamsApp>> GetOrganizationApps(string accessToken, string manifestId = null);

        Task<List<ChannelInfo>> GetChannels(string teamName = null);
    }
}
