/*
 * Entry point that starts the Windows Forms message loop on an STA thread with the server window.
 */
using System;
using System.Windows.Forms;

namespace FileTranServer
{
    static class Program
    {
        /// <summary>
        /// Glavna ulazna tačka za aplikaciju.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
