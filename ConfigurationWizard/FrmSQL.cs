/*
 * A Windows Forms dialog that edits and tests the database connection settings held in
 * ChimeSettings.DB. The constructor loads the saved connection string into the fields. Test
 * Connection builds a connection string from the current fields, checks that the named database
 * and its Queues table exist, and then enables either OK or, if the table is missing, Run Scripts.
 * Run Scripts executes an embedded SQL resource batch by batch and then repeats the test. With
 * Windows authentication each database call is wrapped in RunWindowsAuth, and OK writes the
 * settings back; editing the server, user or password disables OK until the next successful test.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Chime.Settings;
using InstantUtils;
using log4net;
using SimplerAES = Chime.Utils.SimplerAES;

namespace Configuration_Wizard
{
    public class FrmSQL : Form
    {
        /// <summary>
        /// Caption shared by the connection error message boxes.
        /// </summary>
        private const string ConnError = "Connection Error";
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private IContainer components;
        private Button btnCancel;
        private Button btnOK;
        private Label label3;
        private TextBox txtServer;
        private Button btnValidate;
        /// <summary>
        /// Index 0 is Windows Authentication and 1 is SQL Server Authentication, as listed in
        /// InitializeComponent; -1 means nothing is selected.
        /// </summary>
        private ComboBox cbChimeSQLAuth;
        private Label lblChimeSQLAuth;
        private Label lblChimeSQLPass;
        private TextBox txtChimeSQLUser;
        private TextBox txtChimeSQLPass;
        private Label lblChimeSQLUser;
        private Label lblChimeSQLTitle;
        private Label lblChimeSQLUserEx;
        private Label lblChimeSQLDescript;
        private Panel panel1;

        private Label label1;

        private TextBox txtInitalCat;

        private Button btnSetTimeout;

        private Button btnRunScript;

        private CheckBox chkShowPw;

        /// <summary>
        /// Returns the typed credentials only in Windows authentication mode and null otherwise.
        /// </summary>
        public string WinAuthUsername => (0 == cbChimeSQLAuth.SelectedIndex) ? txtChimeSQLUser.Text : null;

        public string WinAuthPassword => (0 == cbChimeSQLAuth.SelectedIndex) ? txtChimeSQLPass.Text : null;

        private string InitialCat => txtInitalCat.Text;

        /// <summary>
        /// Assigned once, in the constructor, from the saved connection string.
        /// </summary>
        private string DataSource { get; }

        /// <summary>
        /// Fills the fields from the saved connection string. Any exception while reading is
        /// logged, and the fields set before the failure keep their values.
        /// </summary>
        public FrmSQL()
        {
            InitializeComponent();
            FormUtilities.ColorizeButton(btnValidate, BootstrapColors.Primary);
            CenterToParent();
            try
            {
                var sqlConn = new SqlConnectionStringBuilder(ChimeSettings.DB.ConnectionString);
                DataSource = sqlConn.DataSource;
                txtServer.Text = DataSource;
                txtInitalCat.Text = sqlConn.InitialCatalog ?? "Chime";
                if (!sqlConn.IntegratedSecurity)
                {
                    // Setting SelectedIndex raises ClearChime, which blanks the user and password
                    // boxes, so the index must be set before they are filled; in the other order
                    // the loaded values would be wiped.
                    cbChimeSQLAuth.SelectedIndex = 1;
                    txtChimeSQLUser.Text = sqlConn.UserID;
                    // TryDecrypt reverses the SimplerAES encryption that btnOK_Click applies when
                    // saving.
                    txtChimeSQLPass.Text = new SimplerAES().TryDecrypt(sqlConn.Password);
                }
                else
                {
                    cbChimeSQLAuth.SelectedIndex = 0;
                    // Needed when the index was already 0, because then no SelectedIndexChanged
                    // event fires and ClearChime does not fill this in.
                    txtChimeSQLUser.Text = $"{ChimeSettings.DB.ServiceDomain}\\{ChimeSettings.DB.ServiceUser}";
                }
            }
            catch (Exception ex)
            {
                Log.WarnFormat("Error reading settings.xml.");
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void btnValidate_Click(object sender, EventArgs e)
        {
            // These local functions rebuild the connection string from the current fields on each
            // call, so they can be handed to RunWindowsAuth as callbacks.
            bool ValidateFunc()
            {
                return CheckDatabaseExists(BuildConnString(InitialCat));
            }

            bool CheckTables()
            {
                return CheckTablesExist(BuildConnString(InitialCat));
            }

            try
            {
                Cursor = Cursors.WaitCursor;
                if (ValidateFields())
                {
                    var validation = false;
                    // Index -1 cannot reach this switch, because ValidateFields rejects it.
                    switch (cbChimeSQLAuth.SelectedIndex)
                    {
                        case 0:
                            validation = RunWindowsAuth(txtChimeSQLUser.Text, txtChimeSQLPass.Text, ValidateFunc);
                            break;
                        case 1:
                            validation = ValidateFunc();
                            break;
                    }
                    btnOK.Enabled = validation;
                    if (validation)
                    {
                        FormUtilities.ColorizeButton(btnOK, BootstrapColors.Success);
                        MessageBox.Show("Successfully connected to " + txtServer.Text + " as " + txtChimeSQLUser.Text);
                    }
                    else
                    {
                        // OK stays disabled because Enabled was just set to false. The checking
                        // helpers have already shown their own error.
                        return;
                    }

                    // Runs only after a successful connection. If dbo.Queues is absent, OK is
                    // disabled again and Run Scripts is enabled, so OK ends up enabled only when
                    // both checks pass.
                    switch (cbChimeSQLAuth.SelectedIndex)
                    {
                        case 0:
                            validation = RunWindowsAuth(txtChimeSQLUser.Text, txtChimeSQLPass.Text, CheckTables);
                            break;
                        case 1:
                            validation = CheckTables();
                            break;
                    }
                    if (!validation)
                    {
                        MessageBox.Show("Unable to find Chime tables in database " + InitialCat, @"Database not Properly Created", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        DisableOkButton(sender, e);
                        btnRunScript.Enabled = true;
                        FormUtilities.ColorizeButton(btnRunScript, Color.DarkOrange);

                    }
                }
                else
                {
                    MessageBox.Show(@"Unable to validate because all the required fields are not filled out.",
                        @"Unable to validate");
                    DisableOkButton(sender, e);
                }
            }
            finally
            {
                // Restores the cursor on every exit path, including the early return.
                Cursor = Cursors.Default;
            }
        }


        /// <summary>
        /// Saves only when the required fields are filled. It does not repeat the connection test,
        /// but OK is enabled only after a successful test.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            if (ValidateFields())
            {
                var sqlConn = BuildConnString(InitialCat);

                // SQL Server authentication
                if (1 == cbChimeSQLAuth.SelectedIndex)
                {
                    sqlConn.UserID = txtChimeSQLUser.Text;
                    // The stored password is the SimplerAES ciphertext; the constructor decrypts
                    // it when the dialog is next opened.
                    sqlConn.Password = new SimplerAES().Encrypt(txtChimeSQLPass.Text);
                }
                else
                {
                    // No credentials go into the saved connection string in this mode. The account
                    // name and password are passed to FrmWizard's static properties instead.
                    sqlConn.IntegratedSecurity = true;
                    FrmWizard.WinAuthUsername = txtChimeSQLUser.Text;
                    FrmWizard.WinAuthPassword = txtChimeSQLPass.Text;
                }

                ChimeSettings.DB.ConnectionString = sqlConn.ToString();
                // WindowsAuth receives the user text in both authentication modes.
                ChimeSettings.DB.WindowsAuth = txtChimeSQLUser.Text;
                ChimeSettings.Save();
                // Lets the caller of ShowDialog know that the settings were saved.
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                MessageBox.Show(@"Unable to validate because all the required fields are not filled out.",
                    @"Unable to validate");
                Log.Error("Unable to validate because all the required fields are not filled out");
            }
        }

        /// <summary>
        /// All three text boxes must be non-empty in either mode, so an empty password fails even
        /// with Windows authentication. An unselected authentication mode also fails.
        /// </summary>
        private bool ValidateFields()
        {
            var requiredFields = new[]
            {
                txtServer.Text,
                txtChimeSQLUser.Text,
                txtChimeSQLPass.Text
            };

            if (requiredFields.Any(string.IsNullOrEmpty))
                return false;

            if (-1 == cbChimeSQLAuth.SelectedIndex)
                return false;

            return true;
        }

        /// <summary>
        /// Opens a new connection for each call and returns ExecuteScalar's value. That value is
        /// the first column of the first row, or null when no row comes back, and callers treat
        /// null as not found. Exceptions propagate after the command and connection are disposed.
        /// </summary>
        private static object RunSQL(string sql, SqlConnectionStringBuilder connStrBuilder, params SqlParameter[] parameters)
        {
            using (var conn = new SqlConnection(connStrBuilder.ToString()))
            {
                conn.Open();
                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddRange(parameters);
                    return cmd.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Invokes the callback inside a using block on an Impersonator created from the given name
        /// and password, so it is disposed when the callback returns. Any exception, whether from
        /// creating it or from the callback, is shown, logged and turned into false. The database
        /// checks catch their own errors, but the error ExecuteBatchNonQuery throws during Run
        /// Scripts ends up here.
        /// </summary>
        private bool RunWindowsAuth(string name, string pass, Func<bool> sqlCommandFunc)
        {
            try
            {
                using (new Impersonator(name, pass))
                {
                    return sqlCommandFunc.Invoke();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to locate " + name + " in Active Directory.   Please check the account name and password.\r\n" + ex.Message, ConnError);
                Log.Warn("Unable to locate " + name + " in Active Directory.   Please check the account name and password.");
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                return false;
            }  
        }

        /// <summary>
        /// Looks up InitialCat in sys.databases through a parameter, over a connection that itself
        /// targets InitialCat. It returns true only when a row comes back. Any connection or query
        /// error is shown and logged, and yields false.
        /// </summary>
        private bool CheckDatabaseExists(SqlConnectionStringBuilder sqlConn)
        {
            try
            {
                var result = RunSQL(@"SELECT database_id FROM sys.databases WHERE name = @name", sqlConn, new SqlParameter("@name", InitialCat));
                return result != null;
            }
            catch (Exception ex)
            {
                MessageBox.Show(@"Unable to connect to the " + InitialCat + " database using the " + txtChimeSQLUser.Text + @" account.  Please check the Sql Server name, instance name, account name and password.
" + ex.Message, ConnError);
                Log.Warn("Unable to connect to the database using the " + sqlConn.UserID + @" account.  Please check the Sql Server address, database name, account name and password.");
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns true when INFORMATION_SCHEMA lists a table named Queues in schema DBO of the
        /// connected database. No row gives null and so false.
        /// </summary>
        private bool CheckTablesExist(SqlConnectionStringBuilder sqlConn)
        {
            try
            {
                var result = RunSQL($@"SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'DBO' AND TABLE_NAME = 'Queues'", sqlConn);
                return result != null;
            }
            catch (Exception ex)
            {
                MessageBox.Show(@"Unable to connect to the " + InitialCat + " database using the " + txtChimeSQLUser.Text + @" account.  Please check the Sql Server name, instance name, account name and password.
" + ex.Message, ConnError);
                Log.Warn("Unable to connect to the database using the " + sqlConn.UserID + @" account.  Please check the Sql Server address, database name, account name and password.");
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                return false;
            }
        }

        /// <summary>
        /// Builds a fresh builder from the current fields on each call. Index 0 sets integrated
        /// security, and 1 sets the user and the plain-text password; encryption happens only when
        /// btnOK_Click saves. Index -1 sets no credentials.
        /// </summary>
        private SqlConnectionStringBuilder BuildConnString(string initCat)
        {
            var connBuilder = new SqlConnectionStringBuilder
            {
                DataSource = txtServer.Text,
                InitialCatalog = initCat
            };
            switch (cbChimeSQLAuth.SelectedIndex)
            {
                case 0:
                    connBuilder.IntegratedSecurity = true;
                    break;
                case 1:
                    connBuilder.UserID = txtChimeSQLUser.Text;
                    connBuilder.Password = txtChimeSQLPass.Text;
                    break;
            }
            return connBuilder;
        }

        /// <summary>
        /// Handles SelectedIndexChanged, including changes made by the constructor.
        /// </summary>
        private void ClearChime(object sender, EventArgs e)
        {
            var cb = (ComboBox)sender;
            if (1 == cb.SelectedIndex)
            {
                // SQL Server authentication
                txtChimeSQLUser.Text = string.Empty;
                // SQL Server mode starts with an empty, editable user name.
                txtChimeSQLUser.ReadOnly = false;
                txtChimeSQLUser.Enabled = true;
            }
            else
            {
                // windows authentication
                txtChimeSQLUser.Text = $"{ChimeSettings.DB.ServiceDomain}\\{ChimeSettings.DB.ServiceUser}";
                // Windows mode locks the user to the service account from the settings.
                txtChimeSQLUser.ReadOnly = true;
                txtChimeSQLUser.Enabled = false;
            }
            // The password is cleared whenever the mode changes, and the previous test result no
            // longer applies, so OK is disabled.
            txtChimeSQLPass.Text = string.Empty;
            DisableOkButton(sender, e);
        }

        /// <summary>
        /// Also wired to TextChanged of the server, user and password boxes, so any edit to these
        /// forces a new test before saving.
        /// </summary>
        private void DisableOkButton(object sender, EventArgs e)
        {
            btnOK.Enabled = false;
            FormUtilities.DeColorizeButton(btnOK);
        }


        private void btnSetTimeout_Click(object sender, EventArgs e)
        {
            // Shows the timeout dialog modally and disposes it when it closes.
            using (var frm = new FrmSQLTimeout())
                frm.ShowDialog();
        }

        /// <summary>
        /// Runs the embedded resource "Configuration_Wizard.create.sql" against InitialCat. On
        /// success it disables itself and calls btnValidate_Click to test again, which may enable
        /// OK.
        /// </summary>
        private void btnRunScript_Click(object sender, EventArgs e)
        {
            string script;
            using (var myStream = GetType().Assembly.GetManifestResourceStream("Configuration_Wizard.create.sql"))
            using (var streamReader = new StreamReader(myStream))
            {
                script = streamReader.ReadToEnd();
                try
                {
                    switch (cbChimeSQLAuth.SelectedIndex)
                    {
                        case 0:
                            // In Windows mode a script failure is caught and reported inside
                            // RunWindowsAuth, so this returns without the success message.
                            if (!RunWindowsAuth(txtChimeSQLUser.Text, txtChimeSQLPass.Text, () => { ExecuteBatchNonQuery(script, BuildConnString(InitialCat)); return true; }))
                                return;
                            break;
                        case 1:
                            // In SQL Server mode an exception from the script reaches the catch
                            // below.
                            ExecuteBatchNonQuery(script, BuildConnString(InitialCat));
                            break;
                    }

                    MessageBox.Show(@"Scripts run successfully to populate Chime database", @"Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    btnRunScript.Enabled = false;
                    FormUtilities.DeColorizeButton(btnRunScript);
                    btnValidate_Click(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                    MessageBox.Show(@"Unable to run script to populate database " + InitialCat + ":" + Environment.NewLine + ex.Message, @"Error Running SQL Script", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Runs the script as separate batches on one open connection, reusing one command. For
        /// example, "CREATE A\r\nGO\r\nCREATE B" becomes the lines "CREATE A", "GO", "CREATE B" and
        /// the appended "GO", so "CREATE A\n" and then "CREATE B\n" are executed.
        /// </summary>
        private void ExecuteBatchNonQuery(string sql, SqlConnectionStringBuilder connStrBuilder)
        {
            using (var connection = new SqlConnection(connStrBuilder.ToString()))
            {
                var sqlBatch = string.Empty;
                Exception failure = null;
                var cmd = new SqlCommand(string.Empty, connection);
                connection.Open();

                // Without this GO, text after the last separator would never be executed.
                sql += "\nGO";   // make sure last batch is executed.

                // Splitting on both "\n" and "\r" while removing empty entries handles CRLF and LF
                // alike and drops blank lines.
                foreach (string line in sql.Split(new[] { "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Only a line that reads exactly GO after trimming, in any case, separates
                    // batches. A line such as "GO 5" stays in the batch text.
                    if (line.ToUpperInvariant().Trim() == "GO")
                    {
                        try
                        {
                            cmd.CommandText = sqlBatch;
                            // Consecutive GO lines produce an empty batch, which is skipped.
                            if (!string.IsNullOrEmpty(cmd.CommandText))
                            {
                                cmd.ExecuteNonQuery();
                            }
                            sqlBatch = string.Empty;
                        }
                        catch (Exception ex)
                        {
                            Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                            sqlBatch = string.Empty;
                            // Keeps only the first failure and continues with the remaining
                            // batches. That failure is thrown once the loop ends.
                            failure = failure ?? ex;
                        }
                    }
                    else
                    {
                        sqlBatch += line + "\n";
                    }
                }

                if (failure != null)
                    throw failure;
            }
        }
        private void chkShowPw_CheckedChanged(object sender, EventArgs e)
        {
            // When checked, the password is shown as plain text; when unchecked, it is masked
            // again.
            if (chkShowPw.Checked)
                txtChimeSQLPass.UseSystemPasswordChar = false;
            else
                txtChimeSQLPass.UseSystemPasswordChar = true;
        }
        /// <summary>
        /// Disposes the components container created with the form, then lets the base Form dispose
        /// its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Creates and lays out the controls. It starts OK and Run Scripts disabled, gives Cancel a
        /// Cancel dialog result, and wires the edit and selection events described above.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmSQL));
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.txtServer = new System.Windows.Forms.TextBox();
            this.btnValidate = new System.Windows.Forms.Button();
            this.cbChimeSQLAuth = new System.Windows.Forms.ComboBox();
            this.lblChimeSQLAuth = new System.Windows.Forms.Label();
            this.lblChimeSQLPass = new System.Windows.Forms.Label();
            this.txtChimeSQLUser = new System.Windows.Forms.TextBox();
            this.txtChimeSQLPass = new System.Windows.Forms.TextBox();
            this.lblChimeSQLUser = new System.Windows.Forms.Label();
            this.lblChimeSQLTitle = new System.Windows.Forms.Label();
            this.lblChimeSQLUserEx = new System.Windows.Forms.Label();
            this.lblChimeSQLDescript = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.label1 = new System.Windows.Forms.Label();
            this.txtInitalCat = new System.Windows.Forms.TextBox();
            this.btnSetTimeout = new System.Windows.Forms.Button();
            this.btnRunScript = new System.Windows.Forms.Button();
            this.chkShowPw = new System.Windows.Forms.CheckBox();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(14, 403);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(87, 30);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnOK.Enabled = false;
            this.btnOK.Location = new System.Drawing.Point(407, 403);
            this.btnOK.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(87, 30);
            this.btnOK.TabIndex = 6;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(14, 12);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(375, 17);
            this.label3.TabIndex = 0;
            this.label3.Text = "Enter the SQL Server IP address or fully qualified domain name";
            // 
            // txtServer
            // 
            this.txtServer.Location = new System.Drawing.Point(14, 33);
            this.txtServer.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.txtServer.Name = "txtServer";
            this.txtServer.Size = new System.Drawing.Size(478, 25);
            this.txtServer.TabIndex = 1;
            this.txtServer.TextChanged += new System.EventHandler(this.DisableOkButton);
            // 
            // btnValidate
            // 
            this.btnValidate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnValidate.Location = new System.Drawing.Point(107, 403);
            this.btnValidate.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnValidate.Name = "btnValidate";
            this.btnValidate.Size = new System.Drawing.Size(146, 30);
            this.btnValidate.TabIndex = 4;
            this.btnValidate.Text = "Test Connection";
            this.btnValidate.UseVisualStyleBackColor = true;
            this.btnValidate.Click += new System.EventHandler(this.btnValidate_Click);
            // 
            // cbChimeSQLAuth
            // 
            this.cbChimeSQLAuth.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbChimeSQLAuth.FormattingEnabled = true;
            this.cbChimeSQLAuth.Items.AddRange(new object[] {
            "Windows Authentication",
            "SQL Server Authentication"});
            this.cbChimeSQLAuth.Location = new System.Drawing.Point(100, 60);
            this.cbChimeSQLAuth.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.cbChimeSQLAuth.Name = "cbChimeSQLAuth";
            this.cbChimeSQLAuth.Size = new System.Drawing.Size(374, 25);
            this.cbChimeSQLAuth.TabIndex = 3;
            this.cbChimeSQLAuth.SelectedIndexChanged += new System.EventHandler(this.ClearChime);
            // 
            // lblChimeSQLAuth
            // 
            this.lblChimeSQLAuth.AutoSize = true;
            this.lblChimeSQLAuth.Location = new System.Drawing.Point(5, 65);
            this.lblChimeSQLAuth.Name = "lblChimeSQLAuth";
            this.lblChimeSQLAuth.Size = new System.Drawing.Size(93, 17);
            this.lblChimeSQLAuth.TabIndex = 2;
            this.lblChimeSQLAuth.Text = "Authentication:";
            // 
            // lblChimeSQLPass
            // 
            this.lblChimeSQLPass.AutoSize = true;
            this.lblChimeSQLPass.Location = new System.Drawing.Point(5, 160);
            this.lblChimeSQLPass.Name = "lblChimeSQLPass";
            this.lblChimeSQLPass.Size = new System.Drawing.Size(67, 17);
            this.lblChimeSQLPass.TabIndex = 7;
            this.lblChimeSQLPass.Text = "Password:";
            // 
            // txtChimeSQLUser
            // 
            this.txtChimeSQLUser.Location = new System.Drawing.Point(100, 95);
            this.txtChimeSQLUser.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.txtChimeSQLUser.Name = "txtChimeSQLUser";
            this.txtChimeSQLUser.Size = new System.Drawing.Size(374, 25);
            this.txtChimeSQLUser.TabIndex = 5;
            this.txtChimeSQLUser.TextChanged += new System.EventHandler(this.DisableOkButton);
            // 
            // txtChimeSQLPass
            // 
            this.txtChimeSQLPass.Location = new System.Drawing.Point(100, 154);
            this.txtChimeSQLPass.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.txtChimeSQLPass.Name = "txtChimeSQLPass";
            this.txtChimeSQLPass.Size = new System.Drawing.Size(374, 25);
            this.txtChimeSQLPass.TabIndex = 8;
            this.txtChimeSQLPass.UseSystemPasswordChar = true;
            this.txtChimeSQLPass.TextChanged += new System.EventHandler(this.DisableOkButton);
            // 
            // lblChimeSQLUser
            // 
            this.lblChimeSQLUser.AutoSize = true;
            this.lblChimeSQLUser.Location = new System.Drawing.Point(5, 101);
            this.lblChimeSQLUser.Name = "lblChimeSQLUser";
            this.lblChimeSQLUser.Size = new System.Drawing.Size(70, 17);
            this.lblChimeSQLUser.TabIndex = 4;
            this.lblChimeSQLUser.Text = "Username:";
            // 
            // lblChimeSQLTitle
            // 
            this.lblChimeSQLTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblChimeSQLTitle.Location = new System.Drawing.Point(5, 14);
            this.lblChimeSQLTitle.Name = "lblChimeSQLTitle";
            this.lblChimeSQLTitle.Size = new System.Drawing.Size(157, 17);
            this.lblChimeSQLTitle.TabIndex = 0;
            this.lblChimeSQLTitle.Text = "Chime SQL Account";
            // 
            // lblChimeSQLUserEx
            // 
            this.lblChimeSQLUserEx.AutoSize = true;
            this.lblChimeSQLUserEx.ForeColor = System.Drawing.SystemColors.InactiveCaption;
            this.lblChimeSQLUserEx.Location = new System.Drawing.Point(100, 126);
            this.lblChimeSQLUserEx.Name = "lblChimeSQLUserEx";
            this.lblChimeSQLUserEx.Size = new System.Drawing.Size(142, 17);
            this.lblChimeSQLUserEx.TabIndex = 6;
            this.lblChimeSQLUserEx.Text = "ex. yourdomain\\jwayne";
            // 
            // lblChimeSQLDescript
            // 
            this.lblChimeSQLDescript.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblChimeSQLDescript.ForeColor = System.Drawing.SystemColors.ControlText;
            this.lblChimeSQLDescript.Location = new System.Drawing.Point(174, 5);
            this.lblChimeSQLDescript.Name = "lblChimeSQLDescript";
            this.lblChimeSQLDescript.Size = new System.Drawing.Size(301, 34);
            this.lblChimeSQLDescript.TabIndex = 1;
            this.lblChimeSQLDescript.Text = "Chime uses this account to read and write from the database and will be saved.";
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.chkShowPw);
            this.panel1.Controls.Add(this.lblChimeSQLDescript);
            this.panel1.Controls.Add(this.lblChimeSQLUserEx);
            this.panel1.Controls.Add(this.lblChimeSQLTitle);
            this.panel1.Controls.Add(this.lblChimeSQLUser);
            this.panel1.Controls.Add(this.txtChimeSQLPass);
            this.panel1.Controls.Add(this.txtChimeSQLUser);
            this.panel1.Controls.Add(this.lblChimeSQLPass);
            this.panel1.Controls.Add(this.lblChimeSQLAuth);
            this.panel1.Controls.Add(this.cbChimeSQLAuth);
            this.panel1.Location = new System.Drawing.Point(14, 131);
            this.panel1.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(480, 226);
            this.panel1.TabIndex = 2;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(14, 63);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(139, 17);
            this.label1.TabIndex = 7;
            this.label1.Text = "Chime Database name";
            // 
            // txtInitalCat
            // 
            this.txtInitalCat.Location = new System.Drawing.Point(14, 84);
            this.txtInitalCat.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.txtInitalCat.Name = "txtInitalCat";
            this.txtInitalCat.Size = new System.Drawing.Size(478, 25);
            this.txtInitalCat.TabIndex = 8;
            // 
            // btnSetTimeout
            // 
            this.btnSetTimeout.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnSetTimeout.Location = new System.Drawing.Point(14, 365);
            this.btnSetTimeout.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnSetTimeout.Name = "btnSetTimeout";
            this.btnSetTimeout.Size = new System.Drawing.Size(132, 30);
            this.btnSetTimeout.TabIndex = 9;
            this.btnSetTimeout.Text = "Set Timeout...";
            this.btnSetTimeout.UseVisualStyleBackColor = true;
            this.btnSetTimeout.Click += new System.EventHandler(this.btnSetTimeout_Click);
            // 
            // btnRunScript
            // 
            this.btnRunScript.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnRunScript.Enabled = false;
            this.btnRunScript.Location = new System.Drawing.Point(259, 403);
            this.btnRunScript.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnRunScript.Name = "btnRunScript";
            this.btnRunScript.Size = new System.Drawing.Size(142, 30);
            this.btnRunScript.TabIndex = 10;
            this.btnRunScript.Text = "Run Scripts";
            this.btnRunScript.UseVisualStyleBackColor = true;
            this.btnRunScript.Click += new System.EventHandler(this.btnRunScript_Click);
            // 
            // chkShowPw
            // 
            this.chkShowPw.AutoSize = true;
            this.chkShowPw.Location = new System.Drawing.Point(350, 186);
            this.chkShowPw.Name = "chkShowPw";
            this.chkShowPw.Size = new System.Drawing.Size(124, 21);
            this.chkShowPw.TabIndex = 9;
            this.chkShowPw.Text = "Show Password?";
            this.chkShowPw.UseVisualStyleBackColor = true;
            this.chkShowPw.CheckedChanged += new System.EventHandler(this.chkShowPw_CheckedChanged);
            // 
            // FrmSQL
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(506, 444);
            this.ControlBox = false;
            this.Controls.Add(this.btnRunScript);
            this.Controls.Add(this.btnSetTimeout);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txtInitalCat);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.txtServer);
            this.Controls.Add(this.btnValidate);
            this.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmSQL";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Configure SQL Connection";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
