/*
 * Keeps a process-wide list of logger providers and passes each Fatal, Error and Info call to
 * every registered one, in list order. Providers are registered by type: AddLoggerProvider creates
 * and initializes a new T only when no registered provider is already a T. RemoveLoggerProvider
 * disposes and drops the matching providers. Reads and writes of the list all take its SyncRoot
 * lock, so logging calls and registration changes are serialized. The caller-info attributes on
 * the logging methods record the calling member, file and line, which each provider receives.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Core.Logger
{
    public static class LoggerService
    {
        private static readonly List<LoggerProvider<ILogger, ILoggerConfiguration>> Providers = new List<LoggerProvider<ILogger, ILoggerConfiguration>>();

        public static void AddLoggerProvider<T>(ILoggerConfiguration configuration = null) where T : LoggerProvider<ILogger, ILoggerConfiguration>, new()
        {
            // Returns early without taking the outer lock. The check is repeated under the lock
            // because another thread may add between the two.
            if (IsContains<T>())
            {
                return;
            }

            lock (((ICollection)Providers).SyncRoot)
            {
                // Monitor locks are reentrant, so IsContains can lock again while this lock is
                // held.
                if (IsContains<T>())
                {
                    return;
                }

                var provider = new T();
                // A null configuration is passed through as is. Init runs under the lock, so
                // concurrent logging waits for it, and if Init throws, nothing is added.
                provider.Init(configuration);

                Providers.Add(provider);
            }
        }

        public static void RemoveLoggerProvider<T>() where T : LoggerProvider<ILogger, ILoggerConfiguration>, new()
        {
            if (!IsContains<T>())
            {
                return;
            }

            lock (((ICollection)Providers).SyncRoot)
            {
                if (!IsContains<T>())
                {
                    return;
                }

                // Matches by "as T", so a provider whose type derives from T is removed too, and
                // each matching instance is disposed and goes.
                Providers.FindAll(r => r as T != null).ForEach(r => r.Dispose());
                Providers.RemoveAll(r => r as T != null);
            }
        }

        internal static List<LoggerProvider<ILogger, ILoggerConfiguration>> GetProviders()
        {
            lock (((ICollection)Providers).SyncRoot)
            {
                // Hands out a copy, so callers can iterate without the lock while the list
                // changes.
                return Providers.ToList();
            }
        }

        public static void Fatal(System.Exception exception, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            lock (((ICollection)Providers).SyncRoot)
            {
                Providers.ForEach(r => r.Fatal(exception, memberName, sourceFilePath, sourceLineNumber));
            }
        }

        public static void Error(System.Exception exception, string message = "", [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            lock (((ICollection)Providers).SyncRoot)
            {
                Providers.ForEach(r => r.Error(exception, message, memberName, sourceFilePath, sourceLineNumber));
            }
        }

        public static void Info(string message, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            lock (((ICollection)Providers).SyncRoot)
            {
                Providers.ForEach(r => r.Info(message, memberName, sourceFilePath, sourceLineNumber));
            }
        }

        private static bool IsContains<T>() where T : LoggerProvider<ILogger, ILoggerConfiguration>
        {
            lock (((ICollection)Providers).SyncRoot)
            {
                // Uses "as T", so a registered subclass of T also counts as present.
                return Providers.Any(r => r as T != null);
            }
        }
    }
}
