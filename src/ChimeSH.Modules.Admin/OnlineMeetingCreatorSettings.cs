using Chime.Settings;
using Newtonsoft.Json;

namespace ChimeSH.Modules.Admin
{
    public class OnlineMeetingCreatorSettings
    {
        /// <summary>
        /// Holds a single account name, which stays null until it is set.
        /// </summary>
        public string OnlineMeetingCreatorUsername { get; set; }
    }
}
