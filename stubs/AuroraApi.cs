// Stand-in for the maker's Aurora.Api and Aurora.View assemblies, which can't be had here: the
// logger, the version print and the program's error toast, all written to standard error.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Aurora.Api
{
    public class Logger
    {
        private readonly string _Name;

        public Logger(string name)
        {
            _Name = name;
        }

        public void I(string message, [CallerMemberName] string funcName = "")
        {
            Write("I", message, funcName);
        }

        public void FuncE(string message, [CallerMemberName] string funcName = "")
        {
            Write("E", message, funcName);
        }

        private void Write(string level, string message, string funcName)
        {
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{_Name}] {level} {funcName}: {message}");
        }
    }

    public static class VersionChecker
    {
        private static readonly Logger _Logger = new Logger(nameof(VersionChecker));

        public static void Print(AssemblyName assemblyName)
        {
            _Logger.I($"{assemblyName.Name} {assemblyName.Version}");
        }
    }
}

namespace Aurora.View
{
    public static class MessageUtil
    {
        public static void ShowErrorToast(string message)
        {
            Console.Error.WriteLine($"[Toast] {message}");
        }
    }
}
