/*
 * Runs the FilterReg dialog as the application's main form.
 */
using System;
using System.Windows.Forms;

namespace ISAConfiguration
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new FilterReg());
        }
    }
}
