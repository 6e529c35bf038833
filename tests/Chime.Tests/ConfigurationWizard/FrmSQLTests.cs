/*
 * Exercises the configuration wizard's SQL dialog by calling its private handlers and helpers
 * through reflection, against a copy of settings.xml. The test edits the dialog's text boxes and
 * checks that validation against a missing database shows the server's message. It then runs a
 * multi-batch script. Finally it saves and reloads the settings, expecting the new server kept and
 * the password recoverable yet absent from the file as plain text. Message boxes are closed by a
 * WinForms timer so that the modal calls can return.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Chime.Settings;
using Chime.Tests.DataLayer;
using Configuration_Wizard;
using Xunit;

namespace Chime.Tests.ConfigurationWizard
{
    /// <summary>
    /// The SQL dialog's own steps, as its buttons run them (needs a display: test.sh starts Xvfb).
    /// </summary>
    [Collection("Settings")]
    public class FrmSQLTests
    {
        /// <summary>
        /// Exceptions thrown by the invoked method arrive wrapped in TargetInvocationException,
        /// which the script test below relies on.
        /// </summary>
        private static object Call(FrmSQL form, string method, params object[] args)
        {
            return typeof(FrmSQL).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, args);
        }

        private static T Field<T>(FrmSQL form, string name)
        {
            return (T)typeof(FrmSQL).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        /// <summary>The text of the message box the action shows, closing it as a user would.</summary>
        private static string MessageShownBy(Action action)
        {
            string shown = null;
            // The timer ticks on the message loop that the modal box runs, so it can find and
            // close the box while action is still blocked inside it. The box is found by its type
            // name and its text read from a private field.
            using (var timer = new Timer { Interval = 100, Enabled = true })
            {
                timer.Tick += (s, e) =>
                {
                    var box = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                    if (box == null) return;
                    shown = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
                    box.Close();
                };
                action();
            }
            // Null when no box opened during the action.
            return shown;
        }

        [Fact]
        public void TheDialogChecksTheDatabaseRunsAScriptAndSavesTheConnection()
        {
            // A uniquely named copy, so saving never touches the shared settings.xml.
            var file = Path.Combine(Path.GetTempPath(), $"chime-wizard-{Guid.NewGuid():N}.xml");
            File.Copy("settings.xml", file);
            try
            {
                XmlConfigurationManager.Initialize(file);
                using (var form = new FrmSQL())
                {
                    Assert.Equal("127.0.0.1,14330", Field<TextBox>(form, "txtServer").Text);
                    // The copy starts at port 14330. Changing to 14331 is what the saved file must
                    // show afterwards.
                    Field<TextBox>(form, "txtServer").Text = "127.0.0.1,14331";
                    Field<TextBox>(form, "txtChimeSQLPass").Text = "wizard pass";
                    Field<TextBox>(form, "txtInitalCat").Text = "ChimeWiz";
                    // No database named ChimeWiz exists, so validation fails and the box shows the
                    // server's login error.
                    Assert.Contains("Cannot open database \"ChimeWiz\" requested by the login. The login failed.", MessageShownBy(() => Call(form, "btnValidate_Click", form, EventArgs.Empty)));
                    Field<TextBox>(form, "txtInitalCat").Text = "Chime";
                    var connection = (SqlConnectionStringBuilder)Call(form, "BuildConnString", "Chime");

                    Assert.True((bool)Call(form, "CheckDatabaseExists", connection));
                    Assert.True((bool)Call(form, "CheckTablesExist", connection));
                    // A failed batch is reported, after the batches after it have run
                    var failed = Assert.Throws<TargetInvocationException>(() => Call(form, "ExecuteBatchNonQuery", "CREATE TABLE [dbo].[WizardCheck] ([Id] INT NOT NULL)\nGO\nINSERT INTO [dbo].[WizardCheck] ([Id]) VALUES (7)\ngo\nSELECT * FROM [dbo].[NoSuchTable]\nGO\nINSERT INTO [dbo].[WizardCheck] ([Id]) VALUES (8)", connection));
                    Assert.Contains("NoSuchTable", failed.InnerException.Message);
                    using (var sql = new SqlConnection(connection.ToString()))
                    {
                        sql.Open();
                        Assert.Equal(15, (int)new SqlCommand("SELECT SUM([Id]) FROM [dbo].[WizardCheck]", sql).ExecuteScalar());
                    }

                    // The OK handler writes the dialog's connection into the copied file.
                    Call(form, "btnOK_Click", form, EventArgs.Empty);
                }

                var saved = File.ReadAllText(file);
                Assert.Contains("127.0.0.1,14331", saved);
                // The password never appears as plain text in the file, yet reinitialising from
                // the file yields it again.
                Assert.DoesNotContain("wizard pass", saved);
                XmlConfigurationManager.Initialize(file);
                Assert.Equal("wizard pass", new SqlConnectionStringBuilder(ChimeSettings.DB.GetConnectionString().ToString()).Password);
            }
            finally
            {
                // Deletes the copy and points the data layer back at the test database whatever
                // the outcome.
                File.Delete(file);
                DatabaseFixture.PointAtTestDatabase();
            }
        }
    }
}
