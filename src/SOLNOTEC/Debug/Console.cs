using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace SOLNOTEC.Debug
{
    /// <summary>The debug output of the drivers, and the names they log under.</summary>
    public static class Console
    {
        public static void WriteLine(string text)
        {
            System.Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + text);
        }

        /// <summary>Prefixes a function name with its class, taken from the caller's file name.</summary>
        public static string ExtendFunctionWithClass(string function, [CallerFilePath] string file = "")
        {
            return Path.GetFileNameWithoutExtension(file) + "." + function;
        }
    }
}
