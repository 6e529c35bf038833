using System.Data.SqlClient;
using Chime.Settings;
using Xunit;

namespace Chime.Tests.DataLayer
{
    /// <summary>
    /// Points Chime's settings at the tests' database (made from create.sql by test.sh, behind the SQL Server
    /// stand-in on port 14331).
    /// </summary>
    public class DatabaseFixture
    {
        public DatabaseFixture()
        {
            PointAtTestDatabase();
        }

        /// <summary>
        /// Reloads settings.xml and then changes only the data source. Tests that change settings
        /// call this in their finally blocks.
        /// </summary>
        public static void PointAtTestDatabase()
        {
            XmlConfigurationManager.Initialize("settings.xml");
            var connection = new SqlConnectionStringBuilder(ChimeSettings.DB.ConnectionString) { DataSource = "127.0.0.1,14331" };
            ChimeSettings.DB.ConnectionString = connection.ToString();
        }
    }

    /// <summary>
    /// Tests in the "Settings" collection share this one fixture, and xUnit never runs them in
    /// parallel.
    /// </summary>
    [CollectionDefinition("Settings")]
    public class DatabaseCollection : ICollectionFixture<DatabaseFixture>
    {
    }
}
