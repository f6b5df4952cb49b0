/*
 * Reply from the task listing; inside TaskList, Task means the nested job type, not
 * System.Threading.Tasks.Task.
 */
using System.Threading.Tasks;

namespace WhisperXApi;

public class TaskList
{
    public string? detail { get; set; } = null;
    public Task[]? tasks { get; set; } = null;

    public class Task
    {
        public string? identifier { get; set; } = null;
        public string? status { get; set; } = null;
        public string? task_type { get; set; } = null;
        /// <summary>
        /// Counts only completed jobs as ready, unlike TaskResult, which also counts failed ones.
        /// </summary>
        public bool result_ready => status == "completed";
    }

}
