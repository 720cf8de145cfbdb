using System;

namespace Telmeria.Utility
{
    /// <summary>
    /// Writes "time LEVEL message" lines to the standard error.
    /// </summary>
    public class Log
    {
        public static readonly Log Main = new Log();

        public void Debug(string format, params object[] args)
        {
            Write("DEBUG", format, args);
        }

        public void Info(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        public void Warn(string format, params object[] args)
        {
            Write("WARN", format, args);
        }

        public void Error(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        void Write(string level, string format, object[] args)
        {
            // A message given without arguments is written as it is, braces included.
            string message = args.Length == 0 ? format : string.Format(format, args);
            Console.Error.WriteLine("{0:u} {1} {2}", DateTime.UtcNow, level, message);
        }
    }
}
