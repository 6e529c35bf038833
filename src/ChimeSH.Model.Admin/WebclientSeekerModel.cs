/*
 * Plain data holder for five string settings: sipuri, username, password, domain and server. It
 * has a parameterless constructor and no behavior.
 */
using Nancy;
using System.Data.SqlClient;
using Chime;
using log4net;

namespace ChimeSH.Model.Admin
{
    public class WebclientSeekerModel
    {

        public string sipuri { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string domain { get; set; }
        public string server { get; set; }


        // For NancyFx Deserialization
        public WebclientSeekerModel()
        {

        }

    }


}
