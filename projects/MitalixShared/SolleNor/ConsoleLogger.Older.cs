/*
 * Log sink that passes each finished line to the debug listeners through Debug.WriteLine and has
 * nothing to release on disposal.
 */
using System.Diagnostics;

namespace SolleNor
{
    class ConsoleLogger : AbstractLogger
    {
        public ConsoleLogger()
        {
        }

        public override void Dispose()
        {
            
        }

        public override void OutputMessage(string message)
        {
            Debug.WriteLine(message);
        }
    }
}
