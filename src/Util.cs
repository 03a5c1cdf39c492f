using System;
using System.Diagnostics;

namespace WiFiAPService
{
    /// <summary>
    /// Result of a command run by Util.RunCommand
    /// </summary>
    class CommandReturn
    {
        /// <summary>
        /// Exception met while running the command, or null
        /// </summary>
        public Exception ex;
        /// <summary>
        /// Exit code of the command
        /// </summary>
        public int exitCode;
        /// <summary>
        /// Standard output of the command
        /// </summary>
        public string output;
    }

    /// <summary>
    /// Helper methods
    /// </summary>
    static class Util
    {
        /// <summary>
        /// Run a program, wait for it to finish and capture its output
        /// </summary>
        /// <param name="file">Program to run</param>
        /// <param name="arguments">Arguments</param>
        /// <returns>Exit code and output, or the exception met</returns>
        public static CommandReturn RunCommand(string file, string arguments)
        {
            CommandReturn ret = new CommandReturn();
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(file, arguments);
                info.UseShellExecute = false;
                info.RedirectStandardOutput = true;
                info.CreateNoWindow = true;
                using (Process p = Process.Start(info))
                {
                    ret.output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    ret.exitCode = p.ExitCode;
                }
            }
            catch (Exception ex)
            {
                ret.ex = ex;
            }
            return ret;
        }
    }
}
