/*
 * Wires a console logger into LoggerService and sends one message of each level through it.
 * LoggerService is given ConsoleLoggerProvider by type, and that provider's Init creates the
 * ConsoleLogger it forwards to. Main registers the provider, logs Info, Error and Fatal, then
 * removes it. Each line prints the level, member name, line number and message text;
 * sourceFilePath is accepted but never printed.
 */
using System;

namespace Core.Logger.Example
{
    /// <summary>
    /// Writes each call as one line to the console.
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        public void Fatal(Exception exception, string memberName = "", string sourceFilePath = "", int sourceLineNumber = 0)
        {
            // Only the exception's Message is written, so stack traces and inner exceptions do not
            // appear on the console.
            Console.WriteLine($"FATAL {memberName}:{sourceLineNumber} {exception.Message}");
        }

        public void Error(Exception exception, string message = "", string memberName = "", string sourceFilePath = "", int sourceLineNumber = 0)
        {
            Console.WriteLine($"ERROR {memberName}:{sourceLineNumber} {message} {exception.Message}");
        }

        public void Info(string message, string memberName = "", string sourceFilePath = "", int sourceLineNumber = 0)
        {
            Console.WriteLine($"INFO {memberName}:{sourceLineNumber} {message}");
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The provider that LoggerService creates; Init sets the logger it forwards to.
    /// </summary>
    public class ConsoleLoggerProvider : LoggerProvider<ILogger, ILoggerConfiguration>
    {
        protected override ILogger Logger { get; set; }

        public override void Init(ILoggerConfiguration configuration)
        {
            // The configuration is not read, so Main can register this provider without passing
            // one.
            Logger = new ConsoleLogger();
        }
    }

    public static class Program
    {
        public static void Main()
        {
            LoggerService.AddLoggerProvider<ConsoleLoggerProvider>();
            LoggerService.Info("Example started");
            LoggerService.Error(new InvalidOperationException("Something failed"), "Handled");
            LoggerService.Fatal(new Exception("Cannot go on"));
            // After removal, later LoggerService calls no longer reach this console logger.
            LoggerService.RemoveLoggerProvider<ConsoleLoggerProvider>();
        }
    }
}
