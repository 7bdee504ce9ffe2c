/*
 * Checks that LoggerService forwards each call once to a registered provider, passes the caller's
 * member name along, and stops forwarding after removal. RecordingProvider's Init keeps the
 * configuration it got and creates a RecordingLogger. That logger appends one string per call to
 * the provider's static Calls list. The lists are static because LoggerService creates the
 * provider from its type, so the test holds no instance to read from.
 */
using System;
using System.Collections.Generic;
using Core.Logger;
using Xunit;

namespace Tests
{
    /// <summary>
    /// LoggerService with a provider that records what reaches it.
    /// </summary>
    public class LoggerServiceTests
    {
        private class Configuration : ILoggerConfiguration
        {
        }

        private class RecordingLogger : ILogger
        {
            public void Fatal(Exception exception, string memberName = "", string sourceFilePath = "", int sourceLineNumber = 0)
            {
                // memberName is recorded so the test can see the caller's name arrive.
                RecordingProvider.Calls.Add($"Fatal {exception.Message} {memberName}");
            }

            public void Error(Exception exception, string message = "", string memberName = "", string sourceFilePath = "", int sourceLineNumber = 0)
            {
                RecordingProvider.Calls.Add($"Error {exception.Message} {message} {memberName}");
            }

            public void Info(string message, string memberName = "", string sourceFilePath = "", int sourceLineNumber = 0)
            {
                RecordingProvider.Calls.Add($"Info {message} {memberName}");
            }

            public void Dispose()
            {
            }
        }

        private class RecordingProvider : LoggerProvider<ILogger, ILoggerConfiguration>
        {
            /// <summary>
            /// Each Init appends its configuration, so a second Init would show up as a second
            /// entry.
            /// </summary>
            public static readonly List<ILoggerConfiguration> Inits = new List<ILoggerConfiguration>();
            public static readonly List<string> Calls = new List<string>();

            protected override ILogger Logger { get; set; }

            public override void Init(ILoggerConfiguration configuration)
            {
                Inits.Add(configuration);
                Logger = new RecordingLogger();
            }
        }

        [Fact]
        public void RegisteredProviderGetsEachCallOnceUntilRemoved()
        {
            var configuration = new Configuration();

            LoggerService.AddLoggerProvider<RecordingProvider>(configuration);
            // Adding the same provider type again with a new configuration is expected to cause no
            // second Init and no duplicate lines.
            LoggerService.AddLoggerProvider<RecordingProvider>(new Configuration());
            LoggerService.Info("started");
            LoggerService.Error(new InvalidOperationException("failed"), "handled");
            LoggerService.Fatal(new Exception("broken"));
            LoggerService.RemoveLoggerProvider<RecordingProvider>();
            // This call comes after removal and must add nothing to Calls.
            LoggerService.Info("after removal");

            Assert.Equal(new[] { configuration }, RecordingProvider.Inits);
            // Each line ends with this test method's name even though the calls pass none, so
            // LoggerService must supply the caller's member name.
            Assert.Equal(new[]
            {
                "Info started " + nameof(RegisteredProviderGetsEachCallOnceUntilRemoved),
                "Error failed handled " + nameof(RegisteredProviderGetsEachCallOnceUntilRemoved),
                "Fatal broken " + nameof(RegisteredProviderGetsEachCallOnceUntilRemoved),
            }, RecordingProvider.Calls);
        }
    }
}
