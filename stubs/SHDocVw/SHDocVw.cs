// Stand-in for SHDocVw (the Internet Explorer windows of the shell, a COM library): there are no
// Internet Explorer windows on this machine, so the list is empty and a new browser process is started.
using System.Collections;

namespace SHDocVw
{
    public class InternetExplorer
    {
        public string Name { get; set; }

        public void Navigate(string url, object flags, object targetFrameName, object postData, object headers)
        {
        }
    }

    public class ShellWindows : IEnumerable
    {
        public IEnumerator GetEnumerator()
        {
            return new InternetExplorer[0].GetEnumerator();
        }
    }
}
