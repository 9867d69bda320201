using System;

namespace SolleNor
{
    public class ConsoleLogger : AbstractLogger
    {
        public ConsoleLogger()
            : base()
        {
        }

        public override void OutputMessage(string message)
        {
            Console.WriteLine(message);
        }
    }
}
