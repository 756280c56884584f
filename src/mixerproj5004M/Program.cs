/*
 * Starts the application with FormMX5004MMain as its main window.
 */
using System;
using System.Windows.Forms;
using mixerdev5004M.Forms;

namespace mixerdev5004M
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new FormMX5004MMain());
        }
    }
}
