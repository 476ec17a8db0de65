/*
 * Lets only one copy of the tool run at a time. At startup it tries a named system mutex without
 * waiting, and a second copy closes its handle and shuts down before any window appears. The first
 * copy reads a registry flag to pick the initial state passed to MainWindow, and releases the
 * mutex on exit.
 */
using System;
using System.Threading;
using System.Windows;

using Microsoft.Win32;

namespace UwfChangeTool
{
    public partial class App : Application, IDisposable
    {
        private bool disposedValue;
        private Mutex mutex = new Mutex(false, "UwfChangeToolMutex");

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            if (mutex != null)
            {
                mutex.ReleaseMutex();
                mutex.Close();
            }
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (!mutex.WaitOne(0, false))
            {
                mutex.Close();
                // Nulling the field makes Application_Exit skip ReleaseMutex, because this
                // instance never owned the mutex.
                mutex = null;
                Shutdown();
                return;
            }

            bool isCheckedHorm = true;
            // A missing value gives the default 0 and a missing key gives null; in both cases the
            // comparison with 1 is false, so isCheckedHorm stays true.
            if ((Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\SE_Platform\\Configurations", "IsHormDisabled", 0) as int?) == 1)
            {
                isCheckedHorm = false;
            }

            MainWindow mainWindow = new MainWindow(isCheckedHorm);
            mainWindow.Show();
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    mutex.Dispose();
                }

                disposedValue = true;
            }
        }
    }
}
