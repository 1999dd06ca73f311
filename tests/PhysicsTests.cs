using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class PhysicsTests
{
    class Heard : MonoBehaviour
    {
        public readonly List<string> said = new List<string>();
        void OnTriggerEnter(Collider other) => said.Add("enter " + other.gameObject.name);
        void OnTriggerExit(Collider other) => said.Add("exit " + other.gameObject.name);
    }

    static BoxCollider Box(string name, Vector3 at, Vector3 size)
    {
        var box = new GameObject(name).AddComponent<BoxCollider>();
        box.transform.position = at;
        box.size = size;
        return box;
    }

    [Fact]
    public void RayStopsAtTheNearestCollider()
    {
        Host.Reset();
        var far = Box("Far", new Vector3(0f, 0f, 10f), Vector3.one);
        var near = Box("Near", new Vector3(0f, 0f, 5f), Vector3.one);
        Assert.True(Physics.Raycast(Vector3.zero, Vector3.forward, out var hit, 20f));
        Assert.Same(near, hit.collider);
        Assert.Equal(4.5f, hit.distance, 4);
        Assert.Equal(-1f, hit.normal.z, 4);
        Assert.False(Physics.Raycast(Vector3.zero, Vector3.forward, 4f));
        Assert.Equal(2, Physics.RaycastAll(Vector3.zero, Vector3.forward).Length);
    }

    [Fact]
    public void RaySkipsMaskedLayersTriggersWhenAskedAndDisabledColliders()
    {
        Host.Reset();
        var far = Box("Far", new Vector3(0f, 0f, 10f), Vector3.one);
        var near = Box("Near", new Vector3(0f, 0f, 5f), Vector3.one);
        near.gameObject.layer = 2;
        Physics.Raycast(Vector3.zero, Vector3.forward, out var hit, 20f, ~(1 << 2));
        Assert.Same(far, hit.collider);
        near.gameObject.layer = 0;
        near.isTrigger = true;
        Physics.Raycast(Vector3.zero, Vector3.forward, out hit, 20f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        Assert.Same(far, hit.collider);
        Physics.Raycast(Vector3.zero, Vector3.forward, out hit, 20f);
        Assert.Same(near, hit.collider);
        near.enabled = false;
        Physics.Raycast(Vector3.zero, Vector3.forward, out hit, 20f);
        Assert.Same(far, hit.collider);
    }

    [Fact]
    public void CharacterControllerStandsOnTheFloorAndStopsAtWalls()
    {
        Host.Reset();
        Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(20f, 1f, 20f));
        Box("Wall", new Vector3(3f, 2f, 0f), new Vector3(1f, 4f, 20f));
        var body = new GameObject("Body").AddComponent<CharacterController>();
        body.transform.position = new Vector3(0f, 5f, 0f);
        Assert.Equal((CollisionFlags)4, body.Move(Vector3.down * 10f));
        Assert.Equal(1f, body.transform.position.y, 4);
        Assert.True(body.isGrounded);
        Assert.Equal((CollisionFlags)5, body.Move(new Vector3(5f, -0.1f, 0f)));
        Assert.Equal(2f, body.transform.position.x, 4);
        body.Move(Vector3.up * 0.5f);
        Assert.False(body.isGrounded);
    }

    [Fact]
    public void FallingBodyRestsOnTheFloorAndTriggersHearItComeAndGo()
    {
        Host.Reset();
        Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(20f, 1f, 20f));
        var pit = Box("Pit", new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 2f));
        pit.isTrigger = true;
        var body = Box("Body", new Vector3(0f, 3f, 0f), Vector3.one);
        var rigidbody = body.gameObject.AddComponent<Rigidbody>();
        var pitHeard = pit.gameObject.AddComponent<Heard>();
        var bodyHeard = body.gameObject.AddComponent<Heard>();
        for (int i = 0; i < 90; i++) Host.Frame();
        Assert.Equal(0.5f, body.transform.position.y, 3);
        Assert.Equal(0f, rigidbody.linearVelocity.y, 3);
        Assert.Equal(new[] { "enter Body" }, pitHeard.said);
        Assert.Equal(new[] { "enter Pit" }, bodyHeard.said);
        body.transform.position = new Vector3(5f, 0.5f, 0f);
        Host.Frame();
        Assert.Equal(new[] { "enter Body", "exit Body" }, pitHeard.said);
    }
}
