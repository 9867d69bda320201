using System;

namespace SolleNor
{
    public abstract class AbstractLogger : IDisposable
    {
        public abstract void OutputMessage(string error);

        public virtual void Dispose()
        {
        }
    }
}
