// Stand-in for the ArcGIS Pro host (ArcGIS.Desktop.Framework.Threading.Tasks), which can't be had
// here: QueuedTask runs the delegate on the calling thread, and progress dialogs show nothing.
using System;
using System.Threading.Tasks;

namespace ArcGIS.Desktop.Framework.Threading.Tasks
{
    /// <summary>
    /// Each Run overload ignores creationOptions and has already called the delegate when it
    /// returns, so its task is already finished or faulted, or, for the Task-returning overloads,
    /// is the delegate's own task.
    /// </summary>
    public static class QueuedTask
    {
        public static Task Run(Action action, TaskCreationOptions creationOptions = TaskCreationOptions.None)
        {
            try
            {
                action();
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        public static Task<T> Run<T>(Func<T> function, TaskCreationOptions creationOptions = TaskCreationOptions.None)
        {
            try
            {
                return Task.FromResult(function());
            }
            catch (Exception ex)
            {
                return Task.FromException<T>(ex);
            }
        }

        public static Task Run(Func<Task> function, TaskCreationOptions creationOptions = TaskCreationOptions.None)
        {
            try
            {
                return function();
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        public static Task<T> Run<T>(Func<Task<T>> function, TaskCreationOptions creationOptions = TaskCreationOptions.None)
        {
            try
            {
                return function();
            }
            catch (Exception ex)
            {
                return Task.FromException<T>(ex);
            }
        }
    }

    /// <summary>The host's progress dialog: nothing is shown here.</summary>
    public class ProgressDialog : IDisposable
    {
        public ProgressDialog(string message, bool hideUntilShown = false)
            : this(message, null, hideUntilShown)
        {
        }

        public ProgressDialog(string message, string cancelText, bool hideUntilShown = false)
        {
        }

        public void Show()
        {
        }

        public void Hide()
        {
        }

        public void Dispose() => Hide();
    }

    public class CancelableProgressor
    {
    }

    public class CancelableProgressorSource
    {
        public CancelableProgressorSource(ProgressDialog progressDialog)
        {
            Progressor = new CancelableProgressor();
        }

        public CancelableProgressor Progressor { get; }
    }
}
