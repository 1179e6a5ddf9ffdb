/*
 * Starts the Windows Forms app with visual styles and runs the patcher form on an STA thread.
 */
using System.Windows.Forms;

namespace SSALauncherPatcher
{
    static class Program
    {
        [System.STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SSALauncherPatcher());
        }
    }
}
