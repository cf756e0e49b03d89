/*
 * Starts the program by turning on visual styles and running MainForm until that window closes.
 */
using System;
using System.Windows.Forms;

namespace FileCrypt
{
    static class Program
    {
        /// <summary>
        /// Programmets startpunkt: öppnar huvudfönstret.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
