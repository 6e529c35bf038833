using System.Windows.Forms;

namespace Configuration_Wizard
{
    public class FrmWizard : Form
    {
        /// <summary>
        /// Windows account the wizard runs its SQL steps as, when Windows Authentication is chosen.
        /// </summary>
        public static string WinAuthUsername { get; set; }

        /// <summary>
        /// Password for WinAuthUsername. It is static, so one value is shared by every form in the
        /// process.
        /// </summary>
        public static string WinAuthPassword { get; set; }
    }
}
