using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using ZALNERO.Interfaces;
using ILog = ZALNERO.Interfaces.ILog;

namespace ZALNERO.CredentialProvider
{
    /// <summary>
    /// convenience logging utilities
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// optionally register this class for automatic log loading
        /// </summary>
        public static ILog Logger { get; set; }

        /// <summary>
        /// simple debug write
        /// </summary>
        /// <param name="text"></param>
        public static void Debug(string text)
        {
            // Logging never throws to its caller. With no Logger set the message is dropped, and
            // if the logger fails a placeholder goes to the console, with console failures
            // swallowed too.
            try
            {
                Logger?.Debug(text);
            }
            catch (Exception)
            {
                try
                {
                    Console.WriteLine("(Skipped logging)");
                }
                catch (Exception)
                {
                }
            }
        }


        /// <summary>
        /// extremely useful logger for automatically logging every single function call
        /// that goes through managed code.  put one of these calls at the top of every
        /// function in an assembly
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogMethodCall()
        {
            // NoInlining keeps this frame on the stack, so frame 1 is the method that called
            // LogMethodCall. A null DeclaringType yields "::Name".
            MethodBase methodInfo = new StackTrace().GetFrame(1).GetMethod();
            Debug(methodInfo.DeclaringType?.Name + "::" + methodInfo.Name);
        }
    }
}
