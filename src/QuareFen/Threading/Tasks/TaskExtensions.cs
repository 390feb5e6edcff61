using QuareFen.Core.Contracts.Interfaces;

namespace QuareFen.Threading.Tasks;

public static class TaskExtensions
{
    /// <summary>
    /// Lets the task run unobserved; a fault is logged.
    /// </summary>
    public static void Forget(this Task task, ILogger logger)
    {
        task.ContinueWith(t => logger.LogError("Unobserved task failed: ", t.Exception), TaskContinuationOptions.OnlyOnFaulted);
    }
}
