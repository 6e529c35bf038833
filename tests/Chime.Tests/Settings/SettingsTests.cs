using System.IO;
using System.Data.SqlClient;
using Chime.Settings;
using Chime.Utils;
using Xunit;

namespace Chime.Tests.Settings
{
    [Collection("Settings")]
    public class SettingsTests
    {
        [Fact]
        public void SettingsXmlIsReadSavedAndReadBackWithThePasswordEncrypted()
        {
            var file = Path.Combine(Path.GetTempPath(), $"chime-settings-{System.Guid.NewGuid():N}.xml");
            File.Copy("settings.xml", file);
            try
            {
                XmlConfigurationManager.Initialize(file);
                Assert.Equal("http://127.0.0.1:8080/Chime/", ChimeSettings.WebServer.BaseHttpUrl);
                var connection = new SqlConnectionStringBuilder(ChimeSettings.DB.GetConnectionString().ToString());
                Assert.Equal("127.0.0.1,14330", connection.DataSource);
                Assert.NotEqual(new SqlConnectionStringBuilder(ChimeSettings.DB.ConnectionString).Password, connection.Password);

                ChimeSettings.Smtp.SmtpServer = "mail.chime.test";
                ChimeSettings.Smtp.SmtpPassword = new SimplerAES().Encrypt("s3cret pass");
                ChimeSettings.DB.DBCommandTimeout = 95;
                ChimeSettings.Save();

                Assert.DoesNotContain("s3cret pass", File.ReadAllText(file));
                ChimeSettings.Smtp.SmtpServer = "changed in memory";
                XmlConfigurationManager.Initialize(file);
                Assert.Equal("mail.chime.test", ChimeSettings.Smtp.SmtpServer);
                Assert.Equal("s3cret pass", ChimeSettings.Smtp.SmtpPasswordClear);
                Assert.Equal(95, ChimeSettings.DB.DBCommandTimeout);
            }
            finally
            {
                File.Delete(file);
                Chime.Tests.DataLayer.DatabaseFixture.PointAtTestDatabase();
            }
        }
    }
}
