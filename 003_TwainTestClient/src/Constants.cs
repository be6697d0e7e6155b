/*
 * Sets how long a started child process has to signal readiness.
 */
using System;

namespace TwainTestClient
{
    class Constants
    {
        public static readonly TimeSpan ChildProcessStartupTimeout = TimeSpan.FromSeconds(25);
    }
}
