/*
 * Entry point: runs MainWindow in a WPF Application on an STA thread.
 */
using System;
using System.Windows;

namespace AtlasPerformanceWpf
{
    public static class App
    {
        [STAThread]
        public static void Main()
        {
            new Application().Run(new MainWindow());
        }
    }
}
