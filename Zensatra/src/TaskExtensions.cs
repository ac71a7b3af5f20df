/*
 * Lets a coroutine yield each frame until a Task completes, then throws the task's exception if it
 * faulted.
 */
using System;
using System.Collections;
using System.Threading.Tasks;

public static class TaskExtensions
{
    public static IEnumerator AsIEnumerator(this Task task)
    {
        while (!task.IsCompleted)
            yield return null;
        if (task.IsFaulted)
            throw task.Exception;
    }
}
