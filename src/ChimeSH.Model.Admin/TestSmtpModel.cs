/*
 * Plain data holder for an SMTP test request: recipient, host, port, credentials, sender address
 * and an SSL flag. It has no behavior of its own.
 */
using System.Data.SqlClient;
using System.Net.Security;
using System.Net.Sockets;
using Chime;
using ChimeSH.Model.Admin;
using log4net;
using Nancy;

namespace ChimeSH.Model.Admin
{
    public class TestSmtpModel
    {
        public string recp { get; set; }
        public string host { get; set; }
        public int port { get; set; }
        public string username { get; set; }
        public string Sender { get; set; }
        /// <summary>
        /// Holds the password as given; nothing in this class encrypts it.
        /// </summary>
        public string pw { get; set; }
        public bool useSSL { get; set; }

        // For NancyFx deserialization
        public TestSmtpModel()
        {
        }
    }
}
