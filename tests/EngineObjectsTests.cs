using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class EngineObjectsTests
{
    static readonly List<string> log = new();

    class Probe : MonoBehaviour
    {
        public Probe partner;
        public Transform target;
        void Awake() => log.Add("Awake");
        void OnEnable() => log.Add("OnEnable");
        void Start() => log.Add("Start");
        void Update() => log.Add("Update");
        void OnDisable() => log.Add("OnDisable");
        void OnDestroy() => log.Add("OnDestroy");
    }

    [DefaultExecutionOrder(-10)]
    class Early : MonoBehaviour
    {
        void Update() => log.Add("Early");
    }

    class Waiter : MonoBehaviour
    {
        public IEnumerator Wait()
        {
            yield return Inner();
            log.Add("after " + Time.time);
        }

        IEnumerator Inner()
        {
            yield return new WaitForSeconds(0.25f);
        }
    }

    [Fact]
    public void StartRunsBeforeTheFirstUpdateAndDestroyWaitsForTheFrameEnd()
    {
        Host.Reset();
        log.Clear();
        var go = new GameObject("probe", typeof(Probe), typeof(Early));
        Host.Frame();
        Object.Destroy(go);
        Assert.True(go);
        Host.Frame();
        Assert.False(go);
        Assert.Equal("Awake OnEnable Start Early Update Early Update OnDisable OnDestroy", string.Join(" ", log));
    }

    [Fact]
    public void SetParentKeepsTheWorldPose()
    {
        Host.Reset();
        var parent = new GameObject("parent").transform;
        parent.SetPositionAndRotation(new Vector3(1, 2, 3), Quaternion.Euler(0, 90, 0));
        parent.localScale = new Vector3(2, 2, 2);
        var child = new GameObject("child").transform;
        child.position = new Vector3(5, 0, 0);
        child.SetParent(parent, true);
        Assert.Equal(0, Vector3.Distance(new Vector3(5, 0, 0), child.position), 4);
        Assert.Equal(0, Vector3.Distance(new Vector3(1.5f, -1, 2), child.localPosition), 4);
        Assert.Same(child, parent.Find("child"));
    }

    [Fact]
    public void InstantiateCopiesTheTreeWithReferencesToTheCopies()
    {
        Host.Reset();
        var root = new GameObject("root");
        var a = root.AddComponent<Probe>();
        var leaf = new GameObject("leaf").transform;
        leaf.SetParent(root.transform, false);
        var b = leaf.gameObject.AddComponent<Probe>();
        a.partner = b;
        a.target = leaf;
        var outside = new GameObject("outside").transform;
        b.target = outside;
        var copy = Object.Instantiate(a, null, false);
        Assert.Equal("root(Clone)", copy.name);
        Assert.NotSame(b, copy.partner);
        Assert.Same(copy.transform.Find("leaf"), copy.partner.transform);
        Assert.Same(copy.partner.transform, copy.target);
        Assert.Same(outside, copy.partner.target);
    }

    [Fact]
    public void CoroutinesWaitTheirSecondsAndStopWithTheirObject()
    {
        Host.Reset();
        log.Clear();
        var waiter = new GameObject("waiter").AddComponent<Waiter>();
        waiter.StartCoroutine(waiter.Wait());
        var stopped = new GameObject("stopped").AddComponent<Waiter>();
        stopped.StartCoroutine(stopped.Wait());
        stopped.gameObject.SetActive(false);
        for (int i = 0; i < 4; i++) Host.Frame(0.1f);
        Assert.Equal(new[] { "after 0.3" }, log);
    }

    [Fact]
    public void StartSetsTheFlagsAndRunsTheGamesInitializers()
    {
        Host.Reset();
        Monster.All.Add(null);
        Host.Start("-batchmode");
        Assert.True(Application.isBatchMode);
        Assert.Empty(Monster.All);
    }
}
