/*
 * Adapts a concrete logger to ILogger. A subclass supplies the Logger instance and an Init that
 * receives a configuration. Every logging call and Dispose is then forwarded unchanged to that
 * instance.
 */
using System;

namespace Core.Logger
{
    public abstract class LoggerProvider<T, TConfig> : ILogger
        where T : ILogger
        where TConfig : class, ILoggerConfiguration
    {
        /// <summary>
        /// Must hold an instance before any logging or Dispose call, since the forwarders
        /// dereference it with no null check.
        /// </summary>
        protected abstract T Logger { get; set; }

        public abstract void Init(TConfig configuration);


        public void Fatal(Exception exception, string memberName = "", string sourceFilePath = "", int sourceLineNumber = 0)
        {
            Logger.Fatal(exception, memberName, sourceFilePath, sourceLineNumber);
        }

        public void Error(Exception exception, string message = "", string memberName = "", string sourceFilePath = "", int sourceLineNumber = 0)
        {
            Logger.Error(exception, message, memberName, sourceFilePath, sourceLineNumber);
        }

        public void Info(string message, string memberName = "", string sourceFilePath = "", int sourceLineNumber = 0)
        {
            Logger.Info(message, memberName, sourceFilePath, sourceLineNumber);
        }

        public void Dispose()
        {
            Logger.Dispose();
        }
    }
}
