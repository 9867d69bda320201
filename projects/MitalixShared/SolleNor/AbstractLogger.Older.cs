/*
 * Base for log sinks that take finished text lines and release their resources on disposal.
 */
using System;

namespace SolleNor
{
    abstract class AbstractLogger : IDisposable
    {
        public abstract void Dispose();

        public abstract void OutputMessage(string message);
    }
}
