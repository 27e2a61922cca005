using System.Threading.Tasks;
using UnityEngine;

public static class TaskExtensions
{
    // Lets a task run on without waiting for it; a failure is still logged.
    public static void Forget(this Task task)
    {
        task?.ContinueWith(t => Debug.LogException(t.Exception.GetBaseException()), TaskContinuationOptions.OnlyOnFaulted);
    }
}
