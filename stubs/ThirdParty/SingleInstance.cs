// Stand-in for Microsoft.Shell's SingleInstance helper (not served by any registry here). A named
// mutex lets one instance run; a second start leaves its arguments in a file, signals a named
// event and exits, and the first instance hands the arguments to SignalExternalCommandLineArgs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace Microsoft.Shell
{
    public interface ISingleInstanceApp
    {
        bool SignalExternalCommandLineArgs(IList<string> args);
    }

    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private static Mutex singleInstanceMutex;
        private static EventWaitHandle signal;
        private static string argsFile;

        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            string name = uniqueName + Environment.UserName;
            argsFile = Path.Combine(Path.GetTempPath(), name + ".args");
            bool firstInstance;
            singleInstanceMutex = new Mutex(true, name, out firstInstance);
            signal = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".signal");
            if (!firstInstance)
            {
                File.WriteAllLines(argsFile, Environment.GetCommandLineArgs());
                signal.Set();
                return false;
            }
            var listener = new Thread(ListenForSecondStarts) { IsBackground = true };
            listener.Start();
            return true;
        }

        private static void ListenForSecondStarts()
        {
            while (signal.WaitOne())
            {
                IList<string> args = File.Exists(argsFile) ? File.ReadAllLines(argsFile).ToList() : new List<string>();
                var app = Application.Current;
                if (app != null)
                    app.Dispatcher.BeginInvoke(new System.Action(() => ((TApplication)app).SignalExternalCommandLineArgs(args)));
            }
        }

        public static void Cleanup()
        {
            if (singleInstanceMutex != null)
            {
                singleInstanceMutex.ReleaseMutex();
                singleInstanceMutex.Close();
                singleInstanceMutex = null;
            }
        }
    }
}
