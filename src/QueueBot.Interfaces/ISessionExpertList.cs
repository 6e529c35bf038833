using System.Collections.Generic;
using Chime.Enums;

namespace QueueBot.Interfaces
{
    public interface ISessionExpertList  //being used because experts for pending session can also represent exceptional agent absences during a pending session
    {
        /// <summary>
        /// Looks up by SipUri, while ISysVarExpert exposes Uri as a plain string.
        /// </summary>
        IExpert GetExpert(SipUri uri);
        /// <summary>
        /// Count is a separate member from AllExperts, which can also hold temporarily absent
        /// experts.
        /// </summary>
        int Count { get; }
        /// <summary>
        /// All experts for this pending session - including experts with a prefix of 'exceptexpert.' meaning, the expert
        /// is temporarily out.  this is so that sysvariables have ther absent experts removed, and you can get a list of
        /// only active experts for one of the system variables now.     This is being done because sometimes an expert is mom 
        /// and will come back, so it is not wanted that it be removed from the Session list of experts, which only removed
        /// experts who are permenantely gone    See ExceptExpert
        /// </summary>
        List<ISysVarExpert> AllExperts { get; }
        /// <summary>
        /// pings out experts from the list, and it's key is represented with a prefix of 'exceptexpert.'
        /// it starts with an empty list of experts for adding to Sys variables, then appends one at a time
        /// if someone else butts in, it will replace the key with the expert
        /// </summary>
        List<ISysVarExpert> ExceptExpert(ISysVarExpert agent);
    }
}
