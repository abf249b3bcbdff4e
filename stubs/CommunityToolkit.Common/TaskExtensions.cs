// Stand-in for the CommunityToolkit.Common package (not served by any registry here): only the
// Task.GetResultOrDefault() extension that the windows call.
using System.Threading.Tasks;

namespace CommunityToolkit.Common
{
    public static class TaskExtensions
    {
        /// <summary>
        /// The Result of a task that ran to completion, read through its runtime type; null for a
        /// task without a result or one that has not completed successfully.
        /// </summary>
        public static object GetResultOrDefault(this Task task)
        {
            return task.Status == TaskStatus.RanToCompletion
                ? task.GetType().GetProperty(nameof(Task<object>.Result))?.GetValue(task)
                : null;
        }
    }
}
