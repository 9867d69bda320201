// Stand-in for the Windows Task Scheduler COM library (taskschd.dll, namespace TaskScheduler) as
// SchTasks/CacheTask.cs calls it: a machine with no scheduled tasks, so GetTask answers as Windows does
// for a task that does not exist.
using System.IO;

namespace TaskScheduler
{
    public interface IRunningTask
    {
        uint EnginePID { get; }

        void Stop();
    }

    public interface IRunningTaskCollection
    {
        int Count { get; }

        IRunningTask this[object index] { get; }
    }

    public interface IRegisteredTask
    {
        IRunningTaskCollection GetInstances(int flags);
    }

    public interface ITaskFolder
    {
        IRegisteredTask GetTask(string path);
    }

    public class TaskSchedulerClass
    {
        private class TaskFolder : ITaskFolder
        {
            public string Path;

            public IRegisteredTask GetTask(string path)
            {
                throw new FileNotFoundException("The system cannot find the file specified. (Exception from HRESULT: 0x80070002)", Path + "\\" + path);
            }
        }

        public void Connect(object serverName, object user, object domain, object password)
        {
        }

        public ITaskFolder GetFolder(string path)
        {
            return new TaskFolder { Path = path };
        }
    }
}
