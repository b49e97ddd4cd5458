// Stand-in for the host API (VisualComponents.Controls): BusyScope, the host's modal "busy" indicator that runs
// a task. Without the host's dialog it runs the task to its end on the calling thread.
using System;
using System.Threading.Tasks;
using VisualComponents.Create3D;

namespace VisualComponents.Controls
{
    public sealed class BusyScope : IDisposable
    {
        public BusyScope(bool isIndeterminate, string title, IApplication application)
        {
            IsIndeterminate = isIndeterminate;
            Title = title;
            Application = application;
        }

        public bool IsIndeterminate { get; private set; }

        public string Title { get; private set; }

        public IApplication Application { get; private set; }

        /// <summary>Runs (or waits for) the task; a fault of the task is thrown here.</summary>
        public void ShowDialog(Task task)
        {
            if (task.Status == TaskStatus.Created)
            {
                task.RunSynchronously();
            }
            task.GetAwaiter().GetResult();
        }

        public void Dispose()
        {
        }
    }
}
