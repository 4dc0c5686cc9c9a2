/*
 * Runs BillingManagerForm as the application's main window on a single-threaded apartment thread,
 * with visual styles enabled.
 */
using System;
using System.Windows.Forms;

namespace Billing
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new BillingManagerForm());
        }
    }
}
