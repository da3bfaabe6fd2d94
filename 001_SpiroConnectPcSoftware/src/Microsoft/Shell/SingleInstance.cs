using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Windows;

namespace Microsoft.Shell
{
    /// <summary>
    /// Lets only one copy of the application run per user. A second copy hands its command line
    /// to the first through a named pipe, and the first passes it to
    /// <see cref="ISingleInstanceApp.SignalExternalCommandLineArgs"/> on its UI thread.
    /// </summary>
    /// <typeparam name="TApplication">The application class</typeparam>
    public static class SingleInstance<TApplication>
        where TApplication : Application, ISingleInstanceApp
    {
        private static Mutex singleInstanceMutex;
        private static string pipeName;
        private static Thread listenerThread;

        /// <summary>
        /// Gets the command line arguments of this copy, without the program itself
        /// </summary>
        public static IList<string> CommandLineArgs { get; private set; }

        /// <summary>
        /// Checks whether this copy is the first one; a later copy hands its arguments to the first
        /// </summary>
        /// <param name="uniqueName">The name shared by every copy of the application</param>
        /// <returns>True when this is the first copy</returns>
        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            CommandLineArgs = GetCommandLineArgs();
            var applicationIdentifier = uniqueName + "_" + Environment.UserName;
            pipeName = applicationIdentifier + "_pipe";

            bool firstInstance;
            singleInstanceMutex = new Mutex(true, applicationIdentifier, out firstInstance);
            if (firstInstance)
            {
                listenerThread = new Thread(ListenForArguments) { IsBackground = true };
                listenerThread.Start();
            }
            else
            {
                SignalFirstInstance(CommandLineArgs);
            }

            return firstInstance;
        }

        /// <summary>
        /// Releases the single instance mutex
        /// </summary>
        public static void Cleanup()
        {
            if (singleInstanceMutex != null)
            {
                singleInstanceMutex.Close();
                singleInstanceMutex = null;
            }
        }

        private static IList<string> GetCommandLineArgs()
        {
            string[] args;
            try
            {
                args = NativeMethods.CommandLineToArgvW(Environment.CommandLine);
            }
            catch (Exception)
            {
                // not on Windows
                args = Environment.GetCommandLineArgs();
            }

            return args.Skip(1).ToList();
        }

        private static void SignalFirstInstance(IList<string> args)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                {
                    client.Connect(2000);
                    using (var writer = new StreamWriter(client))
                    {
                        writer.Write(string.Join("\0", args));
                    }
                }
            }
            catch (Exception)
            {
                // the first copy did not answer; the arguments are dropped
            }
        }

        private static void ListenForArguments()
        {
            while (singleInstanceMutex != null)
            {
                try
                {
                    using (var server = new NamedPipeServerStream(pipeName, PipeDirection.In))
                    {
                        server.WaitForConnection();
                        using (var reader = new StreamReader(server))
                        {
                            var text = reader.ReadToEnd();
                            IList<string> args = text.Length == 0 ? new List<string>() : text.Split('\0').ToList();
                            var app = Application.Current;
                            if (app != null)
                            {
                                app.Dispatcher.BeginInvoke(new Action(() => ((TApplication)app).SignalExternalCommandLineArgs(args)));
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    return;
                }
            }
        }
    }
}
