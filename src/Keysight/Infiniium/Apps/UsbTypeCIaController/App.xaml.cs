/*
 * Starts the program as a single instance: a named mutex taken at startup decides whether this
 * process runs or hands focus to the copy already running and quits. The static constructor sets
 * up the MvvmLight dispatcher helper and points the service locator at SimpleIoc before any
 * startup handler runs. Startup registers the main view model, builds the shared MainModel from
 * the command-line arguments and shows the main window modally. The exit handler uses that same
 * static model to disconnect.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Threading;
using Keysight.Infiniium.Apps.UsbTypeCIaController.Models;
using Keysight.Infiniium.Apps.UsbTypeCIaController.ViewModels;
using Keysight.Infiniium.Apps.UsbTypeCIaController.Windows;
using CommonServiceLocator;

namespace Keysight.Infiniium.Apps.UsbTypeCIaController
{
    public partial class App
    {
        /// <summary>
        /// Static so the exit handler can reach the model built at startup; it stays null when a
        /// second instance quits early, hence the null check on exit.
        /// </summary>
        private static MainModel sMainModel;

        static App()
        {
            DispatcherHelper.Initialize();

            // Configure a ServiceLocator.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);
        }

        private void ApplicationOnStartup(object sender, StartupEventArgs e)
        {
            // Allow only one instance of this program
            bool mutexCreated;
            // The mutex is named after the assembly and stays open for the whole modal session,
            // because ShowDialog runs inside this using block; mutexCreated is false when another
            // process already holds that name.
            using (new Mutex(false, Assembly.GetExecutingAssembly().GetName().Name, out mutexCreated))
            {
                if (mutexCreated == false)
                {
                    string assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                    BringExistingProgramInstanceToForeground(assemblyName);
                    Shutdown();
                    return;
                }


                // Register some Services into the ServiceLocator.
                var simpleIoc = SimpleIoc.Default;
                simpleIoc.Register<MainViewModel>();
                

                sMainModel = new MainModel(e.Args);
                var mainWindow = new MainWindow();
                try
                {
                    // ShowDialog blocks until the window closes; any exception escaping it is
                    // written to the log, and Shutdown runs either way.
                    mainWindow.ShowDialog();
                }
                catch (Exception x)
                {
                    sMainModel.WriteToLog(x.ToString());
                }
                finally
                {
                    Shutdown();
                }
            }
        }

        /// <summary>
        /// Only the first other process found by name is brought forward; if there are none,
        /// nothing happens.
        /// </summary>
        private static void BringExistingProgramInstanceToForeground(string assemblyName)
        {
            Process[] existingInstances = Process.GetProcessesByName(assemblyName);
            int currentProcessId = Process.GetCurrentProcess().Id;
            foreach (Process existingInstance in existingInstances)
            {
                // This copy is found by name too, and has no window to bring forward.
                if (existingInstance.Id == currentProcessId)
                    continue;
                IntPtr existingWindowHandle = existingInstance.MainWindowHandle;
                if (NativeMethods.IsIconic(existingWindowHandle))
                    NativeMethods.ShowWindowAsync(existingWindowHandle, NativeMethods.SW_RESTORE);
                NativeMethods.SetForegroundWindow(existingWindowHandle);
                return;
            }
        }

        private void ApplicationOnExit(object sender, ExitEventArgs e)
        {
            if (sMainModel != null)
                sMainModel.Disconnect();
        }
    }
}
