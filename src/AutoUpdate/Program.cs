/*
 * Runs the update window on an STA thread until the window closes.
 */
using System;
using System.Windows.Forms;

namespace AutoUpdate
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new UpdateForm());
        }
    }
}
