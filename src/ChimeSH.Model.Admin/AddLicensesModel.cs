/*
 * Holds a single string property, superKey, and has no behavior.
 */
using System.Data.SqlClient;
using Chime;
using log4net;

namespace ChimeSH.Model.Admin
{
    public class AddLicensesModel
    {
        public string superKey { get; set; }
    }
}
