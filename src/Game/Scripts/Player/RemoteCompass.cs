using UnityEngine;

/// <summary>Компас глазами удалённых игроков: когда игрок достаёт компас, его левая рука поднимается
/// к груди, а модель компаса ложится на ладонь между запястьем и основанием среднего пальца.
/// Обычный компас показывает на север, компас дежавю ищет цель; у второго всегда есть контур.</summary>
public class RemoteCompass : MonoBehaviour
{
    private const float Size = 1.3f;

    /// <summary>Куда поднимается ладонь относительно груди, в локальных осях игрока.</summary>
    private static readonly Vector3 Chest = new Vector3(-0.07f, -0.03f, 0.3f);

    private Compass.Kind kind;
    private CompassModel plain;
    private CompassModel dejaVu;

    private AnimatorIkRelay relay;
    private Animator animator;
    private Renderer body;

    private float weight;
    private Vector3 lastPosition;

    /// <summary>Сглаженная скорость шага по горизонтали, от 0 до 1: от неё качается стрелка.</summary>
    private float stride;

    /// <summary>Компас удалённого игрока: берёт уже висящий на нём или добавляет новый.</summary>
    public static RemoteCompass On(RemoteHero hero)
    {
        if (hero.TryGetComponent(out RemoteCompass existing)) return existing;

        return hero.gameObject.AddComponent<RemoteCompass>();
    }

    /// <summary>Показать или убрать компас нужного вида.</summary>
    public void Show(Compass.Kind which) => kind = which;

    private void OnDestroy()
    {
        // Unsubscribes so the relay stops calling into a destroyed component.
        if (relay != null) relay.Ik -= Lift;
    }

    private void LateUpdate()
    {
        Attach();

        float t = Time.deltaTime;
        // Fades at 5 per second, so 0 to 1 takes 0.2 s. It stays at 0 until an animator is found,
        // because the bone lookups below need one.
        weight = Mathf.MoveTowards(weight, kind != Compass.Kind.None && animator != null ? 1f : 0f, t * 5f);

        Vector3 position = transform.position;
        // Horizontal speed in units per second. A zero delta (paused time) yields 0 to avoid
        // dividing by zero.
        float feet = t > 0f
            ? new Vector2(position.x - lastPosition.x, position.z - lastPosition.z).magnitude / t
            : 0f;
        lastPosition = position;
        // Frame-rate-independent smoothing toward speed/7, clamped to 0..1. At 3.5 units/s the
        // target is 0.5; at 60 fps each frame closes about 12.5% of the gap.
        stride = Mathf.Lerp(stride, Mathf.Clamp01(feet / 7f), 1f - Mathf.Exp(-8f * t));

        CompassModel model = kind switch
        {
            Compass.Kind.Plain => plain ??= Build(CompassModel.Plain(transform)),
            Compass.Kind.DejaVu => dejaVu ??= Halo(Build(CompassModel.DejaVu(transform))),
            _ => null,
        };

        // Shown only when the hand is mostly raised. Hidden while the body mesh renders shadows
        // only.
        bool visible = model != null && weight > 0.6f &&
            (body == null || body.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly);

        if (plain != null) plain.Root.SetActive(visible && model == plain);
        if (dejaVu != null) dejaVu.Root.SetActive(visible && model == dejaVu);
        if (!visible) return;

        // Компас лежит на левой ладони: от запястья к основанию среднего пальца.
        Transform hand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
        Transform knuckle = animator.GetBoneTransform(HumanBodyBones.LeftMiddleProximal);
        // 60% of the way from wrist to knuckle. The wrist is used alone when the rig has no finger
        // bone.
        Vector3 palm = knuckle != null ? Vector3.Lerp(hand.position, knuckle.position, 0.6f) : hand.position;

        Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
        Transform root = model.Root.transform;
        root.SetPositionAndRotation(
            palm + Vector3.up * 0.02f,
            Quaternion.LookRotation(forward.sqrMagnitude > 1e-4f ? forward : Vector3.forward) *
            Quaternion.Euler(-10f, 0f, 0f));

        if (model == plain) model.North(stride, t);
        else model.Seek(root.position, stride, t);
    }

    /// <summary>Модель удалённого компаса чуть крупнее своей, чтобы её было видно издалека.</summary>
    private CompassModel Build(CompassModel model)
    {
        model.Root.transform.localScale *= Size;
        return model;
    }

    /// <summary>Контур у компаса дежавю есть всегда.</summary>
    private static CompassModel Halo(CompassModel model)
    {
        model.AddHalo(0.03f, 0.045f, 1.4f);
        return model;
    }

    /// <summary>Находит ретранслятор IK и аниматор в потомках, подписывается на IK-проход
    /// и запоминает первый скинованный меш тела.</summary>
    private void Attach()
    {
        // Retried every frame until the relay exists, then subscribes exactly once.
        if (relay != null) return;

        relay = GetComponentInChildren<AnimatorIkRelay>();
        if (relay == null) return;

        animator = relay.GetComponent<Animator>();
        relay.Ik += Lift;

        foreach (SkinnedMeshRenderer skinned in GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            body = skinned;
            break;
        }
    }

    private void Lift(Animator animator)
    {
        // At zero weight the IK goals are left untouched and the animation plays unchanged.
        if (weight <= 0f) return;

        Transform chest = animator.GetBoneTransform(HumanBodyBones.Chest);
        Vector3 grip = chest != null ? chest.position : transform.position + Vector3.up * 1.25f;
        Vector3 palm = grip + transform.TransformVector(Chest);

        animator.SetIKPositionWeight(AvatarIKGoal.LeftHand, weight);
        animator.SetIKPosition(AvatarIKGoal.LeftHand, palm);
        animator.SetIKHintPositionWeight(AvatarIKHint.LeftElbow, weight);
        animator.SetIKHintPosition(AvatarIKHint.LeftElbow, grip - transform.right * 0.35f - Vector3.up * 0.25f);
    }
}
