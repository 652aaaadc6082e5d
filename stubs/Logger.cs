// Stand-in for the host SDK's logger: writes each message to the console.
using System;

namespace AlbeRo.Logger
{
    public class FENBENOLogger
    {
        private readonly string _name;

        public FENBENOLogger(string name)
        {
            _name = name;
        }

        public void Info(string message, params object[] args)
        {
            Write("INFO", message, args);
        }

        public void Error(string message, params object[] args)
        {
            Write("ERROR", message, args);
        }

        private void Write(string level, string message, object[] args)
        {
            Console.WriteLine($"{level} {_name}: {(args.Length == 0 ? message : string.Format(message, args))}");
        }
    }

    public static class FENBENOLogManager
    {
        public static FENBENOLogger GetCurrentClassLogger()
        {
            return new FENBENOLogger(new System.Diagnostics.StackFrame(1).GetMethod()?.DeclaringType?.Name);
        }
    }
}
