using System;
using System.Runtime.InteropServices;

namespace Mitalix.Tests
{
    /// <summary>
    /// Puts pipes in place of this process's standard input and output (file descriptors 0 and 1) while it lives,
    /// for code that talks to its caller through Console.OpenStandardInput/OpenStandardOutput.
    /// </summary>
    public sealed class StandardStreams : IDisposable
    {
        [DllImport("libc")]
        private static extern int pipe(int[] fds);

        [DllImport("libc")]
        private static extern int dup(int fd);

        [DllImport("libc")]
        private static extern int dup2(int oldFd, int newFd);

        [DllImport("libc")]
        private static extern int close(int fd);

        [DllImport("libc")]
        private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc")]
        private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        private readonly int _savedInput = dup(0);
        private readonly int _savedOutput = dup(1);
        private readonly int _input;
        private readonly int _output;

        public StandardStreams()
        {
            int[] input = new int[2];
            int[] output = new int[2];
            pipe(input);
            pipe(output);
            dup2(input[0], 0);
            dup2(output[1], 1);
            close(input[0]);
            close(output[1]);
            _input = input[1];
            _output = output[0];
        }

        /// <summary>Writes to what the code reads as its standard input.</summary>
        public void Write(byte[] data)
        {
            write(_input, data, (IntPtr)data.Length);
        }

        /// <summary>The end of the code's input.</summary>
        public void CloseInput()
        {
            close(_input);
        }

        /// <summary>Reads exactly count bytes the code wrote to its standard output.</summary>
        public byte[] Read(int count)
        {
            var data = new byte[count];
            var chunk = new byte[count];
            for (int done = 0; done < count;)
            {
                int read = (int)StandardStreams.read(_output, chunk, (IntPtr)(count - done));
                Array.Copy(chunk, 0, data, done, read);
                done += read;
            }

            return data;
        }

        public void Dispose()
        {
            dup2(_savedInput, 0);
            dup2(_savedOutput, 1);
            close(_savedInput);
            close(_savedOutput);
            close(_output);
        }
    }
}
