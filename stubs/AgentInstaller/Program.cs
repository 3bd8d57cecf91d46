// Stand-in for the agent's WiX installer: it installs nothing. Each start appends one line,
// with the arguments it was given, to a log file beside itself (<name of the exe>.log).
using System;
using System.IO;

namespace AgentInstaller
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var log = Path.ChangeExtension(typeof(Program).Assembly.Location, ".log");
            File.AppendAllText(log, "Installer started with arguments: [" + string.Join(" ", args) + "]" + Environment.NewLine);
        }
    }
}
