/*
 * Runs the TextResourcePopulator program's non-public static Main twice by reflection, with a
 * temporary site folder as its argument. The test then checks that the default text template is in
 * the database once, with its welcome message.
 */
using System;
using System.IO;
using System.Reflection;
using Chime.Settings;
using Chime.Tests.DataLayer;
using DataLayer;
using Xunit;

namespace Chime.Tests.TextResourcePopulator
{
    [Collection("Settings")]
    public class TextResourcePopulatorTests
    {
        [Fact]
        public void TheEmbeddedTemplatesAreLoadedIntoTheDatabaseOnce()
        {
            var site = Path.Combine(Path.GetTempPath(), "chime-site-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(site);
            // The test database's connection string is captured after PointAtTestDatabase. It is
            // then written into freshly initialized settings and saved, so the site folder's
            // settings.xml holds it.
            XmlConfigurationManager.Initialize(Path.Combine(site, "settings.xml"));
            DatabaseFixture.PointAtTestDatabase();
            var connection = ChimeSettings.DB.ConnectionString;
            XmlConfigurationManager.Initialize(Path.Combine(site, "settings.xml"));
            ChimeSettings.DB.ConnectionString = connection;
            ChimeSettings.Save();
            var main = Assembly.Load("TextResourcePopulator").GetType("TextResourcePopulator.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            try
            {
                main.Invoke(null, new object[] { new[] { site } });
                // The second run checks that a repeat run adds no second "Default" template.
                main.Invoke(null, new object[] { new[] { site } });

                var template = AdminData.Instance.GetTextResource("Default");
                Assert.Equal(1, template.language);
                Assert.StartsWith("Welcome to the help desk", template.Resources[TextResourceTypes.WelcomeMessage.ToString()].Text);
                Assert.Single(AdminData.Instance.GetTextResourceGridInfo(), g => g.name == "Default");
            }
            finally
            {
                Directory.Delete(site, true);
                // Points the shared settings back at the test database, as Initialize left them on
                // the deleted folder's file.
                DatabaseFixture.PointAtTestDatabase();
            }
        }
    }
}
