/*
 * Stand-in for the maker's logger library (Sellerix.Logger), which no registry serves: a log that
 * writes one level and message, the console log that the static Log writes through, and the
 * InternalLog wrapper that the library's classes hold.
 */
using System;

namespace Sellerix.Logger
{
    public enum LogLevel
    {
        Info,
        Warn,
        Error,
        Exception
    }

    public interface ILog
    {
        void Write(LogLevel level, string message);
    }

    public class ConsoleLog : ILog
    {
        public void Write(LogLevel level, string message)
        {
            Console.WriteLine($"{level}: {message}");
        }
    }

    public class InternalLog
    {
        private ILog _log;

        public void Init(ILog log)
        {
            _log = log;
        }

        public void ByLevel(LogLevel level, string message)
        {
            _log.Write(level, message);
        }
    }

    public static class Log
    {
        private static readonly ILog s_log = new ConsoleLog();

        public static void Warn(string message)
        {
            s_log.Write(LogLevel.Warn, message);
        }

        public static void Error(Exception exception)
        {
            s_log.Write(LogLevel.Error, exception.ToString());
        }
    }
}
