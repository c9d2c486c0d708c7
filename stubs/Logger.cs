// Stand-in for the maker's shared logging library Logger: the one logger writes each call as one
// line to standard error, with its level, the source and the lines.
using System;

namespace Logger
{
    public sealed class LoggerClient
    {
        public static readonly LoggerClient Log = new LoggerClient();

        public void LogInformation(string source, string[] lines)
        {
            Write("INFO", source, lines);
        }

        public void LogWarning(string source, string[] lines)
        {
            Write("WARNING", source, lines);
        }

        public void LogError(string source, string[] lines)
        {
            Write("ERROR", source, lines);
        }

        private static void Write(string level, string source, string[] lines)
        {
            Console.Error.WriteLine(level + " " + source + ": " + string.Join(" | ", lines));
        }
    }
}
