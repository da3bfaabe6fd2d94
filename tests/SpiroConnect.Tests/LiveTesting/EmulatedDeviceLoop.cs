using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using LorveTor.Common.Logging;
using SpiroConnect.Common.Settings;
using SpiroConnect.Devices;
using Xunit;

// Test classes run one at a time: under Mono, libgdiplus (cairo, pango) can crash the test host
// when two tests draw or measure text at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpiroConnect.Tests.LiveTesting
{
    /// <summary>
    /// The tests on the loop below run alone: Device.Instance is one for
    /// the process, and so is the X display's WinForms state.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class EmulatedDeviceCollection
    {
        public const string Name = "Emulated device loop";
    }

    /// <summary>
    /// One STA thread with a WinForms message loop for the live view models and the emulated
    /// device (Device and the emulator run on WinForms timers; needs an X display: xvfb-run).
    /// </summary>
    internal static class EmulatedDeviceLoop
    {
        private class NullLogger : ILogger
        {
            public void Log(string message) { }
            public void Log(MessageLevel level, string message) { }
            public void Log(MessageLevel level, string message, Exception exception) { }
            public void Clear() { }
            public void Dispose() { }
        }

        public static readonly ILogger Logger = new NullLogger();

        private static readonly BlockingCollection<Action> Work = StartThread();

        private static BlockingCollection<Action> StartThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                // Under Mono, WinForms timers of a thread without a window handle do not fire once
                // another thread has used WinForms (the graph tests do), so the loop owns one.
                var handle = new Control().Handle;
                foreach (var action in work.GetConsumingEnumerable())
                    action();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        /// <summary>
        /// Runs the body on the loop's thread and returns the exceptions it and the timer ticks
        /// raised, in order.
        /// </summary>
        public static List<Exception> Run(Action body)
        {
            var errors = new List<Exception>();
            using (var done = new ManualResetEventSlim())
            {
                Work.Add(() =>
                {
                    ThreadExceptionEventHandler onThreadException = (sender, e) => errors.Add(e.Exception);
                    Application.ThreadException += onThreadException;
                    try { body(); }
                    catch (Exception e) { errors.Add(e); }
                    finally
                    {
                        Application.ThreadException -= onThreadException;
                        done.Set();
                    }
                });
                done.Wait();
            }
            return errors;
        }

        /// <summary>
        /// Runs the message loop until the condition holds or the time is up.
        /// </summary>
        public static bool PumpUntil(Func<bool> condition, int timeoutMs)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < timeoutMs)
            {
                Application.DoEvents();
                Thread.Sleep(2);
            }
            return condition();
        }

        /// <summary>
        /// A Device on the emulated meter (GeneralSettings.UseDeviceEmulator), once it is online.
        /// </summary>
        public static Device ConnectEmulatedDevice()
        {
            var device = new Device(new GeneralSettings { UseDeviceEmulator = true }, Logger);
            Assert.True(PumpUntil(device.isConnected, 10000), "emulated meter did not come online");
            return device;
        }
    }
}
