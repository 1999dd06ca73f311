using System;
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The hearth. Its fuel burns down over time, and carried firewood can be
/// thrown into it. If it is out at night, that day freezes, and the next day
/// is cold.
///
/// Each log fed to it arcs over the fire one after another, 0.13s apart.
/// This is only for show: the fuel itself goes up at once.
/// </summary>
public class Hearth : MonoBehaviour
{
	/// <summary>Fuel in a fresh hearth.</summary>
	public const float StartFuel = 8f;

	const float BaseBurn = 1f / 120f;
	const float ShareBurn = 1f / 1500f;
	const float TellSeconds = 10f;   // how often the server restates the truth
	const float ThrowGap = 0.13f;   // between logs, so it reads as a throw
	const float FlightSeconds = 0.5f;

	public static Hearth Instance { get; private set; }

	/// <summary>The local hero is looking at the fire and can feed it.</summary>
	public static bool Focused => Instance != null && Instance.focused;

	/// <summary>Log-equivalents still in it.</summary>
	public float Fuel { get; private set; } = StartFuel;
	public bool Out => Fuel <= 0f;
	public bool Froze { get; private set; }
	/// <summary>The previous day froze with the hearth out.</summary>
	public bool Cold { get; private set; }
	public bool Chilly => Cold && DayNightCycle.Instance != null && DayNightCycle.Instance.IsDay;
	public Vector3 Center => center != null ? center.position : transform.position;
	public event Action<bool> WentOut;

	/// <summary>Seconds it will still burn at the current pace.</summary>
	public float SecondsLeft => Lasts(Fuel);

	[SerializeField] HearthFire fire;
	[SerializeField] Transform center;
	[SerializeField] float reach = 3.6f;
	[SerializeField] FirstPersonController player;
	[SerializeField] Camera viewCamera;
	[SerializeField] HubNetwork network;
	[SerializeField] TMP_FontAsset font;
	[NonSerialized] readonly List<Thrown> thrown = new List<Thrown>();
	[NonSerialized] readonly Queue<Vector3> toThrow = new Queue<Vector3>();
	[NonSerialized] float nextThrow;
	[NonSerialized] float nextTell;
	[NonSerialized] bool focused;
	[NonSerialized] bool wasOut;
	[NonSerialized] TMP_Text prompt;
	[NonSerialized] Mesh logMesh;
	[NonSerialized] ToolHolder tools;
	int day = int.MinValue;

	bool Online => network != null && network.Online && !network.IsServer;
	bool IsServer => (network != null && network.IsServer) || NetConfig.IsServer;
	int Me => network != null && network.Online ? network.LocalId : -1;

	void Awake()
	{
		Instance = this;
		if (player == null) player = FindAnyObjectByType<FirstPersonController>();
		if (viewCamera == null && player != null) viewCamera = player.GetComponentInChildren<Camera>();
		if (network == null) network = FindAnyObjectByType<HubNetwork>();
		if (fire == null) fire = GetComponentInChildren<HearthFire>();
		wasOut = Out;
		if (NetConfig.IsServer) return;
		logMesh = Firewood.LogMesh(0.6f, 11);
		BuildPrompt();
	}

	void OnDestroy()
	{
		if (Instance == this) Instance = null;
	}

	// ---------------------------------------------- burning

	/// <summary>Fuel left after burning <paramref name="fuel"/> for
	/// <paramref name="seconds"/>. Never negative.</summary>
	public static float Burn(float fuel, float seconds)
	{
		if (fuel <= 0f) return 0f;
		// Closed form of dF/dt = -(BaseBurn + ShareBurn·F): a fixed trickle plus a share of what
		// is in it, so a full hearth burns faster. BaseBurn/ShareBurn = 12.5.
		return Mathf.Max(0f, (fuel + BaseBurn / ShareBurn) * Mathf.Exp(-ShareBurn * seconds) - BaseBurn / ShareBurn);
	}

	/// <summary>How many seconds the given fuel burns before it goes out.
	/// Zero or less lasts no time at all.</summary>
	public static float Lasts(float fuel)
	{
		if (fuel <= 0f) return 0f;
		// Solves Burn(fuel, t) = 0 for t. A fresh hearth of 8 lasts ln(20.5/12.5)·1500 ≈ 742
		// seconds.
		return Mathf.Log((fuel + BaseBurn / ShareBurn) / (BaseBurn / ShareBurn)) / ShareBurn;
	}

	static int Today()
	{
		var cycle = DayNightCycle.Instance;
		// The day index is whole day+night cycles of server time. MinValue means there is no
		// cycle, and Keep then skips the day logic.
		return cycle == null ? int.MinValue : (int)Math.Floor(DayNightCycle.ServerTime / (cycle.DaySeconds + cycle.NightSeconds));
	}

	void Update()
	{
		float dt = Time.deltaTime;
		// A connected client only runs the burn locally between server messages. Freezing and day
		// changes are decided by the server, or locally when offline.
		if (!Online) Keep(dt); else Fuel = Burn(Fuel, dt);
		if (Out != wasOut)
		{
			wasOut = Out;
			WentOut?.Invoke(Out);
		}
		if (NetConfig.IsServer) return;
		ThrowNext();
		Fly();
		// Logs still queued or in flight are held back so the flame grows as each one lands,
		// though Fuel already holds them.
		if (fire != null) fire.Show(Mathf.Max(0f, Fuel - Airborne));
		UpdatePrompt();
	}

	void Keep(float dt)
	{
		var world = WorldServer.Instance;
		// The server does nothing until its world is ready. Past this line, world is non-null
		// whenever IsServer, so world.Present is safe.
		if (IsServer && (world == null || !world.Ready)) return;

		// the server only burns while someone is there
		bool burning = !IsServer || world.Present > 0;
		bool moved = false;
		float before = Fuel;
		if (burning) Fuel = Burn(Fuel, dt);
		if (before > 0f && Fuel <= 0f) moved = true;

		int today = Today();
		if (today != int.MinValue && today != day)
		{
			// Cold carries the finished day's Froze into the new day. It is skipped on the first
			// day seen, unless Restore set day.
			if (day != int.MinValue) Cold = Froze;
			Froze = false;
			day = today;
			moved = true;
		}

		var cycle = DayNightCycle.Instance;
		// Froze is set at most once per night, and only while the fire is being burned.
		if (burning && Out && cycle != null && !cycle.IsDay && !Froze)
		{
			Froze = true;
			moved = true;
		}

		// Any change of state goes out at once. Otherwise the full state is restated every
		// TellSeconds, which corrects client drift.
		if (IsServer && (moved || Time.unscaledTime >= nextTell)) Broadcast(0, 0);
	}

	/// <summary>Wood goes in. The fire grows at once, and the server tells
	/// everyone.</summary>
	public void Fed(int count, int by)
	{
		if (count <= 0) return;
		Fuel += count;
		if (IsServer) Broadcast(by, count);
	}

	// ---------------------------------------------- using it

	/// <summary>Within stoking distance of the fire, measured flat.</summary>
	public bool Near(Vector3 at)
	{
		var d = at - Center;
		d.y = 0f;
		// The distance is measured flat, with a floor of 6 and otherwise the fire's radius plus 5.
		return d.magnitude < Mathf.Max(6f, (fire != null ? fire.Radius : 1f) + 5f);
	}

	/// <summary>Carried wood goes in: every log is queued as its own throw,
	/// and the fuel is added at once (and sent to the server when
	/// online).</summary>
	public void Use()
	{
		var wood = Firewood.Instance;
		int carried = wood != null ? wood.Carried : 0;
		if (carried <= 0 || player == null || !player.enabled) return;
		wood.Spend(carried);
		var eye = viewCamera != null ? viewCamera.transform : player.transform;
		for (int i = 0; i < carried; i++)
			toThrow.Enqueue(eye.position + eye.forward * 0.4f - eye.up * 0.35f);

		if (Online)
		{
			// Fuel is added here ahead of the server. The echo comes back with our id, and
			// OnServer skips re-throwing it.
			Fuel += carried;
			SendFeed(carried);
		}
		else Fed(carried, -1);
	}

	float Airborne => toThrow.Count + thrown.Count;

	void ThrowNext()
	{
		if (toThrow.Count == 0 || Time.time < nextThrow) return;
		nextThrow = Time.time + ThrowGap;
		var at = toThrow.Dequeue();

		var log = new GameObject("ThrownLog");
		log.transform.SetParent(transform, false);
		log.transform.SetPositionAndRotation(at, UnityEngine.Random.rotation);
		log.AddComponent<MeshFilter>().sharedMesh = logMesh;
		var dressing = log.AddComponent<MeshRenderer>();
		if (Firewood.Instance != null) dressing.sharedMaterials = new[] { Firewood.Instance.Bark, Firewood.Instance.Cut };

		thrown.Add(new Thrown { log = log.transform, from = at, axis = UnityEngine.Random.onUnitSphere, at = Time.time });
	}

	void Fly()
	{
		var to = Center + Vector3.up * 0.15f;
		// Walks backwards so RemoveAt does not skip entries.
		for (int i = thrown.Count - 1; i >= 0; i--)
		{
			var it = thrown[i];
			float t = (Time.time - it.at) / FlightSeconds;
			if (it.log == null || t >= 1f)
			{
				if (it.log != null) Destroy(it.log.gameObject);
				thrown.RemoveAt(i);
				// A log whose object vanished still counts as landed, so the fire shows all of the
				// fuel.
				if (fire != null) fire.Land();
				continue;
			}
			// The arc peaks at t = 0.5, since 4t(1−t) = 1 there. From 5 m away it rises 0.5 + 0.6
			// = 1.1 m above the straight line.
			float arc = 0.5f + 0.12f * Vector3.Distance(it.from, to);
			it.log.position = Vector3.Lerp(it.from, to, t) + Vector3.up * arc * 4f * t * (1f - t);
			it.log.rotation = Quaternion.AngleAxis(Time.deltaTime * 600f, it.axis) * it.log.rotation;
		}
	}

	// ---------------------------------------------- the wire

	void SendFeed(int count)
	{
		using (var writer = Wire.Begin(Wire.Msg.Feed, 8))
		{
			// The count travels as one byte, so it is clamped to 0–255.
			byte n = (byte)Mathf.Clamp(count, 0, 255);
			writer.WriteValueSafe(in n);
			network.Send(writer, false);
		}
	}

	void Write(FastBufferWriter w, int by, int added)
	{
		// This field order must match the reads in OnServer.
		float fuel = Fuel; w.WriteValueSafe(in fuel);
		bool froze = Froze; w.WriteValueSafe(in froze);
		bool cold = Cold; w.WriteValueSafe(in cold);
		int who = by; w.WriteValueSafe(in who);
		byte count = (byte)Mathf.Clamp(added, 0, 255);
		w.WriteValueSafe(in count);
	}

	void Broadcast(int by, int added)
	{
		// The timer is reset even without a network so Keep does not call this every frame.
		nextTell = Time.unscaledTime + TellSeconds;
		if (network == null || !network.IsServer) return;
		using (var writer = Wire.Begin(Wire.Msg.HearthIs, 24))
		{
			Write(writer, by, added);
			network.SendToAll(writer);
		}
	}

	/// <summary>Sends the hearth's current state to a single hero.</summary>
	public void Tell(int number)
	{
		if (network == null) return;
		using (var writer = Wire.Begin(Wire.Msg.HearthIs, 24))
		{
			// by and added are 0, so receivers only take the state and throw nothing.
			Write(writer, 0, 0);
			network.SendTo(number, writer);
		}
	}

	public void OnServer(FastBufferReader reader)
	{
		Fuel = Mathf.Max(0f, Wire.ReadFloat(reader));
		Froze = Wire.ReadBool(reader);
		Cold = Wire.ReadBool(reader);
		int by = Wire.ReadInt(reader);
		int count = Wire.ReadByte(reader);
		// The local hero's own feed was already queued in Use.
		if (count <= 0 || by == Me || network == null || !network.Heroes.TryGetValue(by, out var hero) || hero == null) return;
		for (int i = 0; i < count; i++)
			toThrow.Enqueue(hero.transform.position + Vector3.up * 1.2f + hero.transform.forward * 0.4f);
	}

	[Serializable]
	public class Saved
	{
		public float fuel = -1f;   // < 0: nothing saved
		public bool froze;
		public bool cold;
		public int day = int.MinValue;
	}

	public Saved Save() => new Saved { fuel = Fuel, froze = Froze, cold = Cold, day = day };

	public void Restore(Saved saved)
	{
		// fuel < 0 marks an empty save. A non-finite value is rejected too.
		if (saved == null || saved.fuel < 0f || !float.IsFinite(saved.fuel)) return;
		Fuel = saved.fuel;
		Froze = saved.froze;
		Cold = saved.cold;
		day = saved.day;
		// This keeps WentOut from firing for a state that was only loaded.
		wasOut = Out;
	}

	// ---------------------------------------------- prompt

	void UpdatePrompt()
	{
		focused = false;
		if (tools == null) tools = FindAnyObjectByType<ToolHolder>();
		// A tool that has a target of its own takes precedence over the fire.
		if (player != null && player.enabled && viewCamera != null && (tools == null || tools.Target == null))
		{
			var eye = viewCamera.transform;
			var offset = Center + Vector3.up * 0.4f - eye.position;
			float radius = fire != null ? fire.Radius : 0.7f;
			// The distance is floored at 0.1 so the angle term stays finite when the eye is at the
			// centre.
			float dist = Mathf.Max(offset.magnitude, 0.1f);
			// The cone is 9° plus the fire's angular half-width, so a nearer or larger fire is
			// easier to aim at.
			focused = dist < reach + radius && Vector3.Angle(eye.forward, offset) < 9f + Mathf.Atan2(radius, dist) * Mathf.Rad2Deg;
		}

		string text = null;
		if (focused)
		{
			int carried = Firewood.Instance != null ? Firewood.Instance.Carried : 0;
			string state = Out ? "очаг погас" : "в очаге " + Logs(Mathf.CeilToInt(Fuel)) + ", хватит " + Hours(SecondsLeft);
			text = carried > 0
				? "<b>E</b>  подкинуть " + Logs(carried) + "   ·   " + state
				: state + "\n<size=70%>дрова рубят топором в лабиринте · погаснет ночью — завтра все замёрзнут</size>";
		}
		// The prompt exists only off the server, which matches the early return in Update.
		prompt.gameObject.SetActive(text != null);
		if (text == null) return;
		if (prompt.text != text) prompt.text = text;
		float shortSide = Mathf.Min(Screen.width, Screen.height);
		prompt.fontSize = Mathf.Clamp(shortSide * 0.032f, 15f, 30f);
		prompt.rectTransform.anchoredPosition = new Vector2(0f, shortSide * 0.12f);
	}

	public static string Logs(int n) => n + " " + Plural(n, "полено", "полена", "поленьев");

	static string Hours(float seconds)
	{
		// counted in the world's own hours, 24 to a day
		var cycle = DayNightCycle.Instance;
		// Without a cycle an hour is 60 s, so 742 s reads as 12 hours.
		float hourLength = cycle != null ? (cycle.DaySeconds + cycle.NightSeconds) / 24f : 60f;
		int hours = Mathf.FloorToInt(seconds / hourLength);
		if (hours < 1) return "меньше чем на час";
		// From two days up the time is shown in whole days.
		if (hours >= 48)
		{
			int days = hours / 24;
			return "на " + days + " " + Plural(days, "сутки", "суток", "суток");
		}
		return "на " + hours + " " + Plural(hours, "час", "часа", "часов");
	}

	/// <summary>1 полено / 2 полена / 5 поленьев, and so on, by the last
	/// one or two digits.</summary>
	public static string Plural(int n, string one, string few, string many)
	{
		n = Mathf.Abs(n) % 100;
		// 11–14 always take the "many" form. Otherwise the last digit decides: 21 → one, 23 → few,
		// 25 → many.
		return n >= 11 && n <= 14 ? many : (n % 10) switch { 1 => one, 2 or 3 or 4 => few, _ => many };
	}

	void BuildPrompt()
	{
		var canvasObject = new GameObject("HearthPrompt", typeof(Canvas));
		canvasObject.transform.SetParent(transform, false);
		var canvas = canvasObject.GetComponent<Canvas>();
		canvas.renderMode = RenderMode.ScreenSpaceOverlay;
		canvas.sortingOrder = 5;
		var textObject = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
		textObject.transform.SetParent(canvasObject.transform, false);
		var rect = (RectTransform)textObject.transform;
		rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
		rect.pivot = new Vector2(0.5f, 0f);
		rect.sizeDelta = new Vector2(1100f, 90f);
		prompt = textObject.GetComponent<TextMeshProUGUI>();
		prompt.font = font != null ? font : TMP_Settings.defaultFontAsset;
		prompt.alignment = TextAlignmentOptions.Bottom;
		prompt.color = new Color(0.94f, 0.89f, 0.81f, 0.92f);
		prompt.outlineWidth = 0.2f;
		prompt.outlineColor = new Color32(0, 0, 0, 160);
		prompt.raycastTarget = false;
		textObject.SetActive(false);
	}

	struct Thrown
	{
		public Transform log;
		public Vector3 from;
		public Vector3 axis;
		public float at;
	}
}
