using System;
using UnityEngine;

// The player's footsteps, landings, breathing and wall echoes.
//
// The ground underfoot chooses the set of clips a step is drawn from. The breath is a loop that swells with
// exertion. The nearest tall wall answers each step after the sound's round trip to it and back.
public class PlayerAudio : MonoBehaviour
{
	public enum Surface { Grass, Leaves, Dirt, Wood, Stone }

	// The clips for each ground, and how loud its steps sit.
	[Serializable]
	public class SurfaceSounds
	{
		public Surface surface;
		public AudioClip[] steps;
		public AudioClip[] landings;
		[Range(0, 1)] public float volume = 0.6f;
	}

	// How terrain or model names are matched to a surface - case ignored, first match wins.
	[Serializable]
	public struct SurfaceRule
	{
		[Tooltip("Matched against terrain layer and material names, ignoring case; the first match wins.")]
		public string keyword;
		public Surface surface;
	}

	[SerializeField] private FirstPersonController character;
	[SerializeField] private HeadBob headBob;
	[SerializeField] private SurfaceSounds[] sounds;

	[Header("Breathing")]
	[SerializeField] AudioClip breathLoop;

	[SerializeField] private SurfaceRule[] rules = new[]
	{
		new SurfaceRule { keyword = "leaves", surface = Surface.Leaves },
		new SurfaceRule { keyword = "grass", surface = Surface.Grass },
		new SurfaceRule { keyword = "mud", surface = Surface.Dirt },
		new SurfaceRule { keyword = "dirt", surface = Surface.Dirt },
		new SurfaceRule { keyword = "plank", surface = Surface.Wood },
		new SurfaceRule { keyword = "wood", surface = Surface.Wood },
		new SurfaceRule { keyword = "bark", surface = Surface.Wood },
		new SurfaceRule { keyword = "crate", surface = Surface.Wood },
		new SurfaceRule { keyword = "ladder", surface = Surface.Wood },
		new SurfaceRule { keyword = "concrete", surface = Surface.Stone },
		new SurfaceRule { keyword = "stone", surface = Surface.Stone },
		new SurfaceRule { keyword = "rock", surface = Surface.Stone },
		new SurfaceRule { keyword = "metal", surface = Surface.Stone },
		new SurfaceRule { keyword = "corrugated", surface = Surface.Stone },
	};

	[SerializeField] private Surface fallback = Surface.Dirt;
	[SerializeField, Range(0, 1)] private float walkLoudness = 0.7f;
	const float SpeedOfSound = 343f;
	const int EchoVoices = 4;

	AudioSource feet, breath;

	// Voices placed at the nearest wall, used in turn so one echo's tail is not cut off by the next step.
	readonly AudioSource[] echoes = new AudioSource[EchoVoices];
	int nextEcho;
	[SerializeField, Range(0, 1)] private float breathVolume = 0.32f;
	[SerializeField] private float exertionRise = 0.12f, exertionFall = 0.07f;

	[Header("Echo from the walls")]
	[SerializeField] float wallMinHeight = 15f;
	[SerializeField] private float echoRange = 45f;
	[SerializeField, Range(0, 1)] private float echoVolume = 0.55f;
	[SerializeField] private float echoCutoff = 2200f;

	float exertion;
	int lastClip = -1;

	/// Fires with the clip just played and its loudness, once per footfall.
	public event Action<AudioClip, float> Stepped;

	/// The sound made on the last step.
	public AudioClip LastStep { get; private set; }

	void Awake()
	{
		feet = CreateSource("Feet", false);
		breath = CreateSource("Breath", false);
		// Starts silent; Update raises it with exertion.
		breath.clip = breathLoop;
		breath.loop = true;
		breath.volume = 0;
		for (int i = 0; i < EchoVoices; i++)
		{
			echoes[i] = CreateSource("Echo", true);
			// Detached from the player so a voice stays at the wall it was placed on while the
			// player moves on.
			echoes[i].transform.SetParent(null, true);
			echoes[i].gameObject.hideFlags = HideFlags.HideInHierarchy;

			// The far wall is not the near one; darker sounds further away for free.
			echoes[i].gameObject.AddComponent<AudioLowPassFilter>().cutoffFrequency = echoCutoff;
		}
	}

	void OnEnable()
	{
		headBob.Stepped += OnStep;
		character.Jumped += OnJump;
		character.Landed += OnLand;
		if (breathLoop != null) breath.Play();
	}

	void OnDisable()
	{
		headBob.Stepped -= OnStep;
		character.Jumped -= OnJump;
		character.Landed -= OnLand;
		breath.Stop();
	}

	void OnDestroy()
	{
		// The voices were parented to the world so they finish their tails where they were struck.
		foreach (var voice in echoes) if (voice != null) Destroy(voice.gameObject);
	}

	void Update()
	{
		// Running on the ground builds exertion; the breath swells and rises in pitch with it.
		bool effort = !character.Riding && character.IsGrounded && character.HorizontalSpeed > character.WalkSpeed * 1.15f;
		// From rest, exertion reaches full in about 8.3 s of running and drains back in about 14.3
		// s.
		exertion = Mathf.Clamp01(exertion + (effort ? exertionRise : -exertionFall) * Time.deltaTime);

		// Silent below 0.15 exertion, full breathVolume from 0.8.
		breath.volume = breathVolume * Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.15f, 0.8f, exertion));
		breath.pitch = Mathf.Lerp(0.94f, 1.08f, exertion);
	}

	void OnStep()
	{
		// While riding, each step plays as a landing at a fixed loudness.
		if (character.Riding)
		{
			Play(true, 0.75f);
			return;
		}

		// Loudness runs from walkLoudness at a standstill to 1 at sprint speed: half of sprint
		// speed gives 0.85 with the default 0.7.
		float speed = Mathf.InverseLerp(0, character.SprintSpeed, character.HorizontalSpeed);
		Play(false, Mathf.Lerp(walkLoudness, 1f, speed));
	}

	void OnJump() => Play(false, 0.6f);

	void OnLand(float impactSpeed)
	{
		// A soft landing stays a footfall; only a real fall is a landing sound.
		if (impactSpeed > 2f)
			Play(true, Mathf.Lerp(0.55f, 1f, Mathf.InverseLerp(2f, 10f, impactSpeed)));
	}

	void Play(bool landing, float loudness)
	{
		SurfaceSounds surface = SoundsFor(SurfaceUnderfoot());
		AudioClip[] clips = landing && surface.landings != null && surface.landings.Length > 0 ? surface.landings : surface.steps;
		if (clips == null || clips.Length == 0)
			return;

		// Never the same clip twice running: two identical steps do not sound like walking.
		int index = UnityEngine.Random.Range(0, clips.Length);
		// lastClip holds only an index, shared by steps and landings, so it compares positions in
		// whichever array is playing.
		if (clips.Length > 1 && index == lastClip) index = (index + 1) % clips.Length;
		// Landings neither set LastStep nor fire Stepped; jumps do, since they play as steps.
		if (!landing) { LastStep = clips[index]; Stepped?.Invoke(clips[index], loudness); }
		lastClip = index;

		AudioClip clip = clips[index];
		float pitch = UnityEngine.Random.Range(0.93f, 1.07f);
		float volume = surface.volume * loudness * UnityEngine.Random.Range(0.85f, 1f);
		// The echo below is given this same pitch and volume, so it matches the step it answers.
		feet.pitch = pitch;
		feet.PlayOneShot(clip, volume);
		Echo(clip, pitch, volume);
	}

	SurfaceSounds SoundsFor(Surface surface)
	{
		SurfaceSounds fallback = null;
		foreach (var s in sounds)
		{
			if (s.surface == surface) return s;
			if (s.surface == this.fallback) fallback = s;
		}
		// An exact match wins even over a fallback entry seen earlier; with neither present the
		// first entry is used, so sounds must not be empty.
		return fallback ?? sounds[0];
	}

	Surface SurfaceUnderfoot()
	{
		// The ray starts 0.5 m above the pivot and reaches 1 m below it.
		if (!Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out var hit, 1.5f,
			Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
			return fallback;

		return SurfaceAt(hit);
	}

	// The ground the player is touching at a hit - a maze tile, or terrain painted with a layer each.
	// This is the same reading the step is chosen by, so what it points at is exactly what the feet hear.
	public Surface SurfaceAt(RaycastHit hit)
	{
		if (hit.collider.TryGetComponent<MazeFloor>(out _))
			return Match(MazeFloor.SurfaceAt(hit.point));

		// Terrain has no material: the layer with the most weight where the feet are is the ground.
		if (hit.collider is TerrainCollider)
		{
			Terrain terrain = hit.collider.GetComponent<Terrain>();
			TerrainData data = terrain.terrainData;
			Vector3 local = hit.point - terrain.transform.position;
			// The hit's share of the terrain size scales to an alphamap cell: 250 m across a 500 m
			// terrain with a 512 map gives cell 256. The clamp keeps edge hits inside the map.
			int x = Mathf.Clamp(Mathf.FloorToInt(local.x / data.size.x * data.alphamapWidth), 0, data.alphamapWidth - 1);
			int y = Mathf.Clamp(Mathf.FloorToInt(local.z / data.size.z * data.alphamapHeight), 0, data.alphamapHeight - 1);
			float[,,] map = data.GetAlphamaps(x, y, 1, 1);
			int dominant = 0;
			// Ties keep the lower layer.
			for (int i = 1; i < data.alphamapLayers; i++)
				if (map[0, 0, i] > map[0, 0, dominant]) dominant = i;
			return Match(data.terrainLayers[dominant].name);
		}

		Renderer surface = hit.collider.GetComponent<Renderer>();
		if (surface == null) surface = hit.collider.GetComponentInParent<Renderer>();
		if (surface == null) return Match(hit.collider.name);

		var materials = surface.sharedMaterials;
		int slot = 0;

		// A mesh with more than one material keeps its materials in sub-mesh order, so the triangle under
		// the feet decides which belongs there; otherwise the first material is used.
		if (materials.Length > 1 && hit.collider is MeshCollider mesh && mesh.sharedMesh != null && hit.triangleIndex >= 0)
		{
			var drawn = mesh.sharedMesh;
			// A triangle's three indices start at three times its index: triangle 10 starts at
			// index 30.
			int at = hit.triangleIndex * 3;
			for (int i = 0; i < drawn.subMeshCount; i++)
			{
				var part = drawn.GetSubMesh(i);
				if (at >= part.indexStart && at < part.indexStart + part.indexCount)
				{
					// More sub-meshes than materials reuse the last material.
					slot = Mathf.Min(i, materials.Length - 1);
					break;
				}
			}
		}
		// A missing material in the slot gives the fallback.
		return materials[slot] ? Match(materials[slot].name) : fallback;
	}

	Surface Match(string name)
	{
		foreach (var rule in rules)
		{
			// Rules are tried in order, so a name holding both "leaves" and "grass" reads as
			// Leaves. Empty keywords are skipped.
			if (!string.IsNullOrEmpty(rule.keyword) && name.IndexOf(rule.keyword, StringComparison.OrdinalIgnoreCase) >= 0)
				return rule.surface;
		}
		return fallback;
	}

	// Eight rays out at head height; the nearest wall taller than wallMinHeight within range answers the
	// step through the next voice in turn.
	void Echo(AudioClip clip, float pitch, float volume)
	{
		Vector3 eyes = transform.position + Vector3.up * 1.6f;
		float nearest = echoRange;
		Vector3 heard = Vector3.zero;

		for (int i = 0; i < 8; i++)
		{
			Vector3 bearing = Quaternion.Euler(0, i * 45f, 0) * Vector3.forward;

			// Every layer but Ignore Raycast.
			if (!Physics.Raycast(eyes, bearing, out RaycastHit hit, nearest, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
				continue;
			if (hit.collider.bounds.size.y < wallMinHeight)
				continue;

			// Each hit shortens the next rays to this distance, so later rays can only find a
			// closer wall and the last hit kept is the nearest.
			nearest = hit.distance;
			heard = hit.point;
		}

		// No qualifying wall leaves nearest at echoRange, so nothing plays.
		if (nearest >= echoRange)
			return;

		AudioSource voice = echoes[nextEcho];
		nextEcho = (nextEcho + 1) % EchoVoices;
		voice.transform.position = heard;
		voice.clip = clip;
		voice.pitch = pitch;
		// Echo loudness fades linearly to nothing at echoRange: a wall at 22.5 of 45 m plays at
		// half of volume × echoVolume.
		voice.volume = volume * echoVolume * (1f - nearest / echoRange);
		// The delay is the round trip to the wall and back: a wall 17.15 m away answers after 2 ×
		// 17.15 / 343 = 0.1 s.
		voice.PlayDelayed(2f * nearest / SpeedOfSound);
	}

	AudioSource CreateSource(string sourceName, bool spatial)
	{
		var go = new GameObject(sourceName);
		go.transform.SetParent(transform, false);

		var source = go.AddComponent<AudioSource>();
		source.playOnAwake = false;
		source.spatialBlend = spatial ? 1f : 0f;
		source.dopplerLevel = 0;
		source.rolloffMode = AudioRolloffMode.Logarithmic;
		source.minDistance = 4f;
		source.maxDistance = 120f;
		return source;
	}
}
