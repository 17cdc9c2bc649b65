using System;
using System.Windows.Forms;

namespace Updater
{
    internal static class Program
    {
        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // To customize application configuration such as set high DPI settings or default font,
            // see https://aka.ms/applicationconfiguration.
            ApplicationConfiguration.Initialize();
            // Form1 reads its command-line switches in its constructor, before the message loop
            // starts.
            Application.Run(new Form1());
        }
    }
}
