using System;
using System.Windows.Forms;
using Chime.Settings;

namespace Configuration_Wizard
{
    static class Program
    {
        /// <summary>
        /// Opens the SQL connection dialog on the settings.xml of the current folder.
        /// </summary>
        [STAThread]
        static void Main()
        {
            log4net.Config.XmlConfigurator.Configure();
            // The path is relative, so it resolves against the current directory rather than the
            // executable's folder. Settings load before any form is built, because forms such as
            // FrmSQLTimeout read ChimeSettings in their constructors.
            XmlConfigurationManager.Initialize("./settings.xml");
            Application.EnableVisualStyles();
            Application.Run(new FrmSQL());
        }
    }
}
