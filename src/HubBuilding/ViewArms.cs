using UnityEngine;
using UnityEngine.SceneManagement;

// Arms seen in first person.
//
// Added at runtime to the first-person camera. Each LateUpdate looks at
// what's in the hero's hands and reaches for it: the Arsenal's grips
// while it has hands in use, otherwise the ToolHolder's grips and a
// held compass.
[DefaultExecutionOrder(200)]
public class ViewArms : MonoBehaviour
{
    static readonly float Scale = 1.3f;
    static readonly Vector3 EyesFromHead = new Vector3(0f, 0.06f, 0.04f);
    // Metres off the camera where an empty hand hangs.
    static readonly Vector3 RightHang = new Vector3(0.30f, -0.75f, 0.05f);
    static readonly Vector3 LeftHang = new Vector3(-0.30f, -0.75f, 0.05f);
    // Metres off the camera where the elbows point.
    static readonly Vector3 RightElbow = new Vector3(0.45f, -0.55f, 0f);
    static readonly Vector3 LeftElbow = new Vector3(-0.45f, -0.55f, 0f);

    HubNetwork network;
    Arsenal arsenal;
    ToolHolder tools;
    GameObject body;
    // The look and hero the body was made from: a change to either
    // rebuilds it.
    RemoteHero.Look builtFor;
    Hero builtHero;
    HandRig rightArm, leftArm;

    // Every loaded scene gets the arms on its first-person camera,
    // except on a server.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Hook()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (NetConfig.IsServer) return;
        foreach (var g in scene.GetRootGameObjects())
        {
            var c = g.GetComponentInChildren<FirstPersonController>();
            var cam = c != null ? c.GetComponentInChildren<Camera>() : null;
            if (cam != null && cam.GetComponent<ViewArms>() == null)
                cam.gameObject.AddComponent<ViewArms>();
        }
    }

    void Awake()
    {
        network = FindAnyObjectByType<HubNetwork>();
        tools = FindAnyObjectByType<ToolHolder>();
    }

    void LateUpdate()
    {
        if (arsenal == null) arsenal = Arsenal.Instance;
        var look = network != null ? network.LocalLook : null;

        // A new look or a new hero rebuilds the body.
        if (!ReferenceEquals(look, builtFor) || !ReferenceEquals(Hero.Local, builtHero)) Build(look);
        if (body == null) return;

        HandGrip? right = null, left = null;
        float leftCurl = 1f;
        if (arsenal != null && arsenal.Hands != 0)
            arsenal.Grips(out right, out left);
        else
        {
            // Otherwise the tools' grips, and a held compass in the
            // left hand.
            if (tools != null) tools.Grips(out right, out left);
            var held = Compass.Instance != null ? Compass.Instance.Held : null;
            if (held != null)
            {
                left = new HandGrip(held.position - held.up * 0.012f, held.forward, held.up);
                leftCurl = 0.35f;
            }
        }
        // Hidden when empty-handed and while scoped.
        bool shown = (right.HasValue || left.HasValue) && (arsenal == null || !arsenal.Scoped);
        if (body.activeSelf != shown) body.SetActive(shown);
        if (!shown) return;

        Pose(rightArm, right, RightHang, RightElbow, 1f);
        Pose(leftArm, left, LeftHang, LeftElbow, leftCurl);
    }

    // An empty hand rests and hangs at its point off the camera; a
    // held grip puts the wrist on it, turns the hand and curls it.
    void Pose(HandRig arm, HandGrip? grip, Vector3 hang, Vector3 elbow, float curl)
    {
        if (arm == null) return;
        var mount = transform;
        if (!grip.HasValue)
        {
            arm.Rest();
            arm.Reach(mount.TransformPoint(hang), mount.TransformPoint(elbow));
            return;
        }
        var g = grip.Value;
        arm.Reach(arm.WristFor(g), mount.TransformPoint(elbow));
        arm.Turn(g);
        arm.Curl(curl);
    }

    void Build(RemoteHero.Look look)
    {
        if (body != null) Destroy(body);
        body = null;
        builtFor = look;
        builtHero = Hero.Local;
        if (look == null || look.model == null || Hero.Local == null) return;

        body = Instantiate(look.model, transform);
        body.name = "ViewArms";
        body.transform.localScale = Vector3.one * Scale;
        RemoteHero.Dress(body, look, Hero.Local.hair);

        // The arms are posed by hand, so the animator is switched off.
        var animator = body.GetComponent<Animator>();
        var head = animator != null ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
        rightArm = HandRig.For(animator, false);
        leftArm = HandRig.For(animator, true);
        if (animator != null) animator.enabled = false;

        // The body is moved so its eyes sit at the camera, and the head
        // is shrunk out of view.
        if (head != null)
        {
            var seatEye = transform.InverseTransformPoint(head.position);
            body.transform.localPosition = -(seatEye + EyesFromHead);
            head.localScale = Vector3.one * 0.001f;
        }

        // No shadows from the arms; skinned meshes keep updating off-screen.
        foreach (var r in body.GetComponentsInChildren<Renderer>())
        {
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = true;
            if (r is SkinnedMeshRenderer smr) smr.updateWhenOffscreen = true;
        }
        body.SetActive(false);
    }
}
