/*
 * Starts the WinForms application with visual styles and runs the main form until it closes.
 */
using System;
using System.Windows.Forms;
using EMVCheckKNew2018;

namespace EMWCheckKNew2018
{
    public static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new EMVCheckMainForm());
        }
    }
}
