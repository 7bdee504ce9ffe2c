/*
 * Declares the three-level logging contract (fatal, error, info) that providers and the static
 * service share. Each call also carries optional caller member, file and line values.
 */
using System;
using System.Runtime.CompilerServices;

namespace Core.Logger
{
    public interface ILogger : IDisposable
    {
        void Fatal(Exception exception, string memberName = "", string sourceFilePath = "", int sourceLineNumber = 0);
        void Error(Exception exception, string message = "", string memberName = "", string sourceFilePath = "", int sourceLineNumber = 0);
        void Info(string message, string memberName = "", string sourceFilePath = "", int sourceLineNumber = 0);
    }
}
