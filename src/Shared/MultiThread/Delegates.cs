namespace Shared.MultiThread
{
    //Custom delegates

    //Thread task
    public delegate void TaskWorkDelegate(object obj);
    /// <summary>
    /// The exception is passed to show how the task failed.
    /// </summary>
    public delegate void TaskFinishedDelegate(object obj, System.Exception e);
}
