/*
 * Internal data holder pairing an integer ID with a string Key; it has no behavior.
 */
using System.Data.SqlClient;
using Chime;
using log4net;

namespace ChimeSH.Model.Admin
{
    internal class UpgradeLicenseModel
    {
        public UpgradeLicenseModel()
        {
        }

        public int ID { get; set; }
        public string Key { get; set; }
    }
}
