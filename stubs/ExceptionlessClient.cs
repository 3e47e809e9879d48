// Stand-in for the Exceptionless client and its log server, which the package registry does not
// serve: writes each entry (level, title, message) as one line to standard output.
using System;

namespace Exceptionless
{
    public class ExceptionlessClient
    {
        public static ExceptionlessClient Default { get; } = new ExceptionlessClient();

        public void SubmitLog(string source, string message, string level)
        {
            Console.WriteLine($"[{level}] {source}: {message}");
        }
    }
}
