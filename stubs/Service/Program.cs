// Stand-in for the Control Service and Agent programs, which are not part of this project. It
// runs until it is stopped, or exits at once with the database-check code when a file named
// sql-error lies in its folder. Build it with -p:AssemblyName=ControlService or Agent and
// -p:FileVersion=<version> into the launcher's install folder (see the README).
using System;
using System.IO;
using System.Threading;

namespace Stubs.Service
{
    public static class Program
    {
        /// <summary>
        /// The exit code the real services give when their SQL database check fails.
        /// </summary>
        private const int SqlCodeError = 13579;

        public static int Main(string[] args)
        {
            if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sql-error")))
            {
                return SqlCodeError;
            }

            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
