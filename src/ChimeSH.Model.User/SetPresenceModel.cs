using Chime.Enums;
using System.Web;

namespace ChimeSH.Model.User
{
    /// <summary>
    /// Request body holding one value of the PresenceAvailability enumeration.
    /// </summary>
    public class SetPresenceModel
    {
        public PresenceAvailability Presence { get; set; }
    }
}
