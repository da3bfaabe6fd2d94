/*
 * Splits a raw command-line string into an argument array by calling the shell32
 * CommandLineToArgvW function, copying each returned UTF-16 string into managed memory and then
 * freeing the native block with LocalFree. The two private extern declarations are used only
 * through the public CommandLineToArgvW wrapper, which pairs every allocation with its release.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;

namespace Microsoft.Shell
{
    /// <summary>
    /// Native methods used by the single instance functionality
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static class NativeMethods
    {
        /// <summary>
        /// Handles a window message
        /// </summary>
        public delegate IntPtr MessageHandler(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled);

        /// <summary>
        /// Returns a pointer to an array of numArgs string pointers, or zero on failure; the caller
        /// must free that array with LocalFree.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", CharSet = CharSet.Unicode)]
        private static extern IntPtr _CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string cmdLine, out int numArgs);

        [DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
        private static extern IntPtr _LocalFree(IntPtr hMem);

        /// <summary>
        /// Splits a command line into its arguments
        /// </summary>
        /// <param name="cmdLine">The command line to split</param>
        /// <returns>The individual arguments</returns>
        public static string[] CommandLineToArgvW(string cmdLine)
        {
            // Starts at zero so the finally block has a defined value to pass even if the native
            // call throws.
            IntPtr argv = IntPtr.Zero;
            try
            {
                int numArgs = 0;

                argv = _CommandLineToArgvW(cmdLine, out numArgs);
                if (argv == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }

                var result = new string[numArgs];
                for (int i = 0; i < numArgs; i++)
                {
                    // Each pointer sits at i times the pointer size, so on a 64-bit process
                    // argument 2 is read at byte offset 16.
                    IntPtr currentArg = Marshal.ReadIntPtr(argv, i * Marshal.SizeOf(typeof(IntPtr)));
                    result[i] = Marshal.PtrToStringUni(currentArg);
                }

                return result;
            }
            finally
            {
                // Runs after both success and failure, so the native array is released even when
                // copying an argument throws.
                _LocalFree(argv);
            }
        }
    }
}
