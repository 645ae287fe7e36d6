/*
 * Checks that the task manager runs work off the calling thread and that it passes the callback
 * the same argument plus either null or the thrown exception. It also checks that a throwing
 * finish callback does not stop later tasks, and that equally seeded random generators match and
 * stay in range. Because callbacks fire on another thread, each task test blocks on a
 * ManualResetEventSlim for up to five seconds.
 */
using System;
using System.Threading;
using Shared.MultiThread;
using UnityEngine;
using Xunit;

public class TaskTests
{
    [Fact]
    public void WorkRunsOnAWorkerAndTheCallbackGetsResultOrException()
    {
        PlayerLoop.Reset();
        MultithreadTaskManager manager = MultithreadTaskManager.Create();
        int mainThread = Environment.CurrentManagedThreadId;
        // Starting equal to mainThread makes the NotEqual check fail if the work delegate never
        // ran.
        int workerThread = mainThread;
        object finishedArg = null;
        // A non-null start value means Assert.Null passes only if the callback really assigned
        // null.
        Exception finishedError = new Exception("not called");
        var done = new ManualResetEventSlim();
        // A one-element array lets the worker return a result through the object argument, and
        // Assert.Same checks that the identical reference comes back.
        var result = new int[1];

        manager.ExecuteTask(result, arg =>
        {
            workerThread = Environment.CurrentManagedThreadId;
            ((int[])arg)[0] = 6 * 7;
        }, (arg, e) =>
        {
            finishedArg = arg;
            finishedError = e;
            done.Set();
        });
        Assert.True(done.Wait(5000));
        Assert.NotEqual(mainThread, workerThread);
        Assert.Same(result, finishedArg);
        Assert.Equal(42, result[0]);
        Assert.Null(finishedError);

        // Without this reset, the next Wait would return at once from the first task's Set.
        done.Reset();
        manager.ExecuteTask(null, arg => throw new InvalidOperationException("bad input"), (arg, e) =>
        {
            finishedError = e;
            done.Set();
        });
        Assert.True(done.Wait(5000));
        Assert.Equal("bad input", Assert.IsType<InvalidOperationException>(finishedError).Message);

        // Destroying the manager ends its workers; a new one serves tasks again.
        PlayerLoop.Reset();
        done.Reset();
        MultithreadTaskManager.Create().ExecuteTask(null, arg => { }, (arg, e) => done.Set());
        Assert.True(done.Wait(5000));
        PlayerLoop.Reset();
    }

    [Fact]
    public void AFinishCallbackThatThrowsLeavesItsWorkerServing()
    {
        PlayerLoop.Reset();
        var manager = new GameObject("Tasks").AddComponent<MultithreadTaskManager>();
        // With one thread, the second callback can only run if the worker that hit the throwing
        // callback keeps serving.
        manager.numThreads = 1;
        PlayerLoop.Frame(0.02f);
        var done = new ManualResetEventSlim();

        manager.ExecuteTask(null, arg => { }, (arg, e) => throw new InvalidOperationException("bad callback"));
        manager.ExecuteTask(null, arg => { }, (arg, e) => done.Set());
        Assert.True(done.Wait(5000));
        PlayerLoop.Reset();
    }

    [Fact]
    public void SeededRandomRepeatsAndStaysInRange()
    {
        var a = new MultithreadRandom(1234);
        var b = new MultithreadRandom(1234);
        for (int i = 0; i < 1000; i++)
        {
            int value = a.Range(5, 10);
            Assert.Equal(value, b.Range(5, 10));
            // Upper bounds are exclusive, so Range(5, 10) stays in 5..9 and Range(3) stays in
            // 0..2.
            Assert.InRange(value, 5, 9);
            Assert.InRange(a.Range(3), 0, 2);
            float f = a.Range(-1f, 1f);
            Assert.InRange(f, -1f, 1f);
            // These calls make b consume draws in step with a, so the next comparison stays
            // aligned.
            b.Range(3);
            b.Range(-1f, 1f);
        }
        // Equal bounds return that bound, so Range(7, 7) gives 7 and Range(0) gives 0.
        Assert.Equal(7, a.Range(7, 7));
        Assert.Equal(0, a.Range(0));
    }
}
