using System.Data.SqlClient;
using Chime.Utils;

namespace Chime.Settings
{
    /// <summary>
    /// Settings of the database (ChimeSettings.DB).
    /// </summary>
    public class DBSection
    {
        /// <summary>
        /// SQL Server connection string; its password is stored encrypted (SimplerAES). Use
        /// <see cref="GetConnectionString"/> to connect.
        /// </summary>
        public string ConnectionString { get; set; } = string.Empty;

        /// <summary>Timeout of database commands, in seconds.</summary>
        public int DBCommandTimeout { get; set; } = 30;

        /// <summary>Whether a guest's question is cleared from the database when the chat ends.</summary>
        public bool ClearQuestionAtEnd { get; set; }

        /// <summary>Whether chat messages are not stored.</summary>
        public bool DoNotLogMessages { get; set; }

        /// <summary>Domain of the Windows account the service runs as.</summary>
        public string ServiceDomain { get; set; } = string.Empty;

        /// <summary>Name of the Windows account the service runs as.</summary>
        public string ServiceUser { get; set; } = string.Empty;

        /// <summary>The Windows account used for integrated security, as entered in the configuration wizard.</summary>
        public string WindowsAuth { get; set; } = string.Empty;

        /// <summary>
        /// The connection string with its password decrypted (a password that is not encrypted is used as it is).
        /// </summary>
        public SqlConnectionStringBuilder GetConnectionString()
        {
            var builder = new SqlConnectionStringBuilder(ConnectionString ?? string.Empty);
            if (!builder.IntegratedSecurity && !string.IsNullOrEmpty(builder.Password))
            {
                builder.Password = new SimplerAES().TryDecrypt(builder.Password, "Database password");
            }

            return builder;
        }
    }
}
