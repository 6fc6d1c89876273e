using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// Each test plays as the engine's main thread would: on a thread of its own that has the engine's
/// synchronization context (the test runner's threads never get it), from an empty scene that it leaves empty.
public abstract class SceneTest
{
    /// Builds the test's scene, first thing on the main thread.
    protected virtual void Build() { }

    /// Undoes what the test left in static state, before the scene is emptied.
    protected virtual void TearDown() { }

    protected void Play(Action body)
    {
        Exception failure = null;
        var main = new Thread(() =>
        {
            try
            {
                Host.Reset();
                Build();
                body();
            }
            catch (Exception e) { failure = e; }
            finally
            {
                TearDown();
                Host.Reset();
                Scene.OnFrame = null;
                Application.isBatchMode = false;
            }
        });
        main.Start();
        main.Join();
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    protected static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True((expected - actual).magnitude < 0.01f, $"expected {expected}, was {actual}");
}
