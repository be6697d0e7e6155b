/*
 * Three-level logging contract; an error entry may carry an exception.
 */
using System;

namespace Logger
{
    public interface ILogger
    {
        void Info(string message);

        void Warn(string message);

        void Error(string message, Exception exception = null);
    }
}
