using System;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// Each test leaves an empty scene on a clock at zero behind it for the next (field initializers run
/// before any constructor, so the reset comes at the end).
public abstract class SceneTest : IDisposable
{
    public virtual void Dispose()
    {
        Host.Reset();
        Scene.OnFrame = null;
        Application.isBatchMode = false;
    }

    protected static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True((expected - actual).magnitude < 0.01f, $"expected {expected}, was {actual}");
}
