/*
 * Expert lookup by URI, login name or numeric ID, plus clearing a session from its experts, given
 * a callback that takes seeker-count change arguments.
 */
using System;
using System.Collections.Generic;

namespace QueueBot.Interfaces
{
    public interface IExpertPool
    {
        bool Running { get; }

        IExpert Get(string uri);

        IExpert GetByLoginName(string expertName);

        IExpert Get(int expertID);

        IEnumerable<string> GetExpertUris();

        void ClearAllForSession(int sessionID, Action<ExpertConcurrentSeekerChangedEventArgs> _onSeekerCountChanged);
    }
}
