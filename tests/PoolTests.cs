/*
 * Checks GameObjectPool cloning, lending and returning, TimedPooledObject's release after its
 * duration, the pools' survival across a scene load, and ObjectTracker keeping the latest
 * registered object per type. Pools are built from prefabs made by MakePrefab, each with one child
 * to check that children are copied.
 */
using Shared;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class PoolTests
{
    /// <summary>
    /// An empty component type for the tracker test.
    /// </summary>
    public class Marker : MonoBehaviour { }

    /// <summary>A prefab as Unity keeps one: active itself, but outside the running scene.</summary>
    private static GameObject MakePrefab(float duration)
    {
        var assets = new GameObject("Assets");
        // The parent is inactive, so the prefab and its child never take part in the running
        // scene.
        assets.SetActive(false);
        var prefab = new GameObject("Bullet");
        prefab.transform.parent = assets.transform;
        prefab.AddComponent<TimedPooledObject>().duration = duration;
        new GameObject("Trail").transform.parent = prefab.transform;
        return prefab;
    }

    [Fact]
    public void PopGivesActiveClonesAndTimeoutReturnsThem()
    {
        PlayerLoop.Reset();
        GameObject prefab = MakePrefab(0.3f);
        var pool = new GameObjectPool(prefab, 4, 2);

        // A popped clone is active, at the scene root, copies the prefab's duration and child, and
        // points back to its pool.
        GameObject a = pool.Pop();
        var timed = a.GetComponent<TimedPooledObject>();
        Assert.NotSame(prefab, a);
        Assert.True(a.activeInHierarchy);
        Assert.Null(a.transform.parent);
        Assert.Equal(0.3f, timed.duration);
        Assert.Same(pool, timed.Pool);
        Assert.Equal(1, a.transform.childCount);

        // 0.2 s in 0.05 s steps is short of the 0.3 s duration; another 0.2 s passes it and the
        // clone is back in the pool, deactivated.
        PlayerLoop.Run(0.2f, 0.05f);
        Assert.True(a.activeInHierarchy);
        PlayerLoop.Run(0.2f, 0.05f);
        Assert.False(a.activeInHierarchy);

        // The last pushed comes back first, with its timer reset; an empty pool makes new clones.
        Assert.Same(a, pool.Pop());
        // The timer is 0 again on reuse.
        Assert.Equal(0f, timed.Timer);
        GameObject b = pool.Pop();
        GameObject c = pool.Pop();
        // With the pool empty, each Pop makes a new clone, also tied to the pool.
        Assert.NotSame(b, c);
        Assert.Same(pool, c.GetComponent<TimedPooledObject>().Pool);

        // Pushing deactivates the object.
        pool.Push(c);
        Assert.False(c.activeInHierarchy);
    }

    [Fact]
    public void ReleaseWithoutPoolDestroysAndPoolsOutliveSceneLoads()
    {
        PlayerLoop.Reset();
        GameObject prefab = MakePrefab(10f);
        GameObject loose = Object.Instantiate(prefab);
        // Release with no pool destroys the clone; the destruction shows after a frame.
        loose.GetComponent<TimedPooledObject>().Release();
        var pool = new GameObjectPool(prefab);
        PlayerLoop.Frame(0.02f);
        Assert.False(loose);

        // After another scene loads, the pools' root object and the pool still work.
        SceneManager.LoadScene("loading");
        PlayerLoop.Frame(0.02f);
        Assert.True(PoolsRoot.Instance);
        Assert.True(pool.Pop());

        // Destroying the pool drops its prefab reference.
        pool.DestroyPool();
        Assert.Null(pool.Prefab);
    }

    [Fact]
    public void TrackerKeepsTheLatestObjectOfEachType()
    {
        PlayerLoop.Reset();
        var first = new GameObject("A").AddComponent<Marker>();
        var second = new GameObject("B").AddComponent<Marker>();

        ObjectTracker.RegisterObject(first);
        Assert.Same(first, ObjectTracker.GetObject<Marker>());
        // The second Marker is now returned, and unregistering the first leaves it in place.
        ObjectTracker.RegisterObject(second);
        ObjectTracker.UnregisterObject(first);
        Assert.Same(second, ObjectTracker.GetObject<Marker>());
        ObjectTracker.UnregisterObject(second);
        Assert.Null(ObjectTracker.GetObject<Marker>());
    }
}
