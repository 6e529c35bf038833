/*
 * Reduces a session to its id and a state, and prints it as indented JSON.
 */
using Chime.Enums;
using SessionState = Chime.Enums.SessionState;
using DataLayer.Data;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Dashboard
{
    public class SessionStates
    {
        public SessionStates(Session s)
        {
            SessionID = s.SessionID;
            // A session still marked Waiting but already holding a connected time is reported as
            // Connected; every other status is cast straight to the enum.
            if (s.SeekerStatus == (int) Chime.Enums.SessionState.Waiting && s.ConnectedTime.HasValue)
                SessionState = Chime.Enums.SessionState.Connected;
            else
                SessionState = (SessionState) s.SeekerStatus;
        }

        public SessionStates()
        {
        }

        public int SessionID { get; set; }
        public SessionState SessionState { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
