using UnityEngine;

// Sorts a model's legacy animation clips into the roles a behaviour needs, and plays them.
public class CreatureAnimation
{
	// What a behaviour asks of a body.
	public enum Role { Idle, Walk, Run, Attack, Hurt, Die }

	// Words in a clip's name that mark it for a role; each role takes the first clip that matches.
	static readonly string[][] Words =
	{
		new[] { "idle", "breath", "stand", "rest" },
		new[] { "walk", "crawl", "move", "creep" },
		new[] { "run", "sprint", "gallop", "chase", "fast" },
		new[] { "attack", "bite", "slash", "strike", "swipe", "hit" },
		new[] { "hurt", "damage", "react", "flinch", "stagger" }, // "attack_react" is a reaction, not a swing
		new[] { "death", "die", "dead", "dying" },
	};

	readonly Animation animation;
	readonly string[] clips = new string[Words.Length];

	// Which roles the body carries a clip of its own for - the rest borrow another role's clip.
	readonly bool[] own = new bool[Words.Length];

	// Every creature plays its clips at a slightly different speed.
	readonly float pace = Random.Range(0.88f, 1.12f);
	string playingClip;
	Role playing = (Role)(-1);
	bool stopped;
	bool shown = true;

	public CreatureAnimation(GameObject model)
	{
		animation = model != null ? model.GetComponentInChildren<Animation>() : null;
		if (animation == null) return;

		foreach (AnimationState state in animation)
		{
			string lower = state.name.ToLowerInvariant();
			for (int role = 0; role < Words.Length; role++)
			{
				if (clips[role] == null && System.Array.Exists(Words[role], word => lower.Contains(word)))
				{
					// A clip with "react" in its name is a reaction to being struck, never an attack.
					if (role == (int)Role.Attack && lower.Contains("react")) continue;

					clips[role] = state.name;
				}
			}
		}

		// No clip matched any role: use the default clip as the walk rather than freezing the body.
		if (System.Array.TrueForAll(clips, c => c == null) && animation.clip != null)
			clips[(int)Role.Walk] = animation.clip.name;

		// Record which roles have a clip of their own; a missing run or walk borrows the other, a missing idle the walk.
		for (int i = 0; i < clips.Length; i++) own[i] = clips[i] != null;

		Borrow(Role.Run, Role.Walk);
		Borrow(Role.Walk, Role.Run);
		Borrow(Role.Idle, Role.Walk);

		// Gaits loop; attacks and reactions play once, and death holds its last frame.
		foreach (AnimationState state in animation)
		{
			bool oneShot = state.name == clips[(int)Role.Attack] || state.name == clips[(int)Role.Hurt]
				|| state.name == clips[(int)Role.Die];
			state.wrapMode = oneShot
				? (state.name == clips[(int)Role.Die] ? WrapMode.ClampForever : WrapMode.Once)
				: WrapMode.Loop;
		}
	}

	void Borrow(Role role, Role from)
	{
		if (clips[(int)role] == null) clips[(int)role] = clips[(int)from];
	}

	/// Whether the body has a clip for this role at all, its own or borrowed.
	public bool HasClip(Role role) => clips[(int)role] != null;

	/// Whether the clip is the body's own, or borrowed from another role.
	public bool Owns(Role role) => own[(int)role];

	/// Switching the animation component off and on is cheap, so a background body can rest it.
	public bool Enabled
	{
		set { shown = value; if (animation != null) animation.enabled = shown && !stopped; }
	}

	/// Fades to the clip for a role at the speed asked for. A borrowed idle is held still.
	public void Play(Role role, float speed = 1f, bool restart = false)
	{
		string clip = clips[(int)role];
		if (clip == null || stopped) return;

		AnimationState state = animation[clip];
		state.speed = (int)role == (int)Role.Idle && !own[(int)Role.Idle] ? 0f : speed * pace;

		if (role == playing && !restart) return;

		if (restart) state.time = 0f;
		else if (state.wrapMode == WrapMode.Loop && clip != playingClip)
			// A loop entered fresh starts at a random point, so bodies do not move in step.
			state.time = Random.value * state.length;

		playing = role;
		playingClip = clip;
		animation.CrossFade(clip, role == Role.Die ? 0.1f : 0.2f);
	}

	/// Holds the body still at a normalized point of one of its clips.
	public void Pose(Role role, float normalizedTime)
	{
		string clip = clips[(int)role];
		if (clip == null || stopped) return;

		AnimationState state = animation[clip];
		if (clip != playingClip)
		{
			animation.Play(clip);
			playing = role;
			playingClip = clip;
		}

		state.speed = 0f;
		state.normalizedTime = normalizedTime;
	}

	/// Leaves the body resting on whatever pose it last had - used under ragdoll, where the rag is the body.
	public void Stop()
	{
		stopped = true;
		playing = (Role)(-1);
		playingClip = null;
		if (animation != null) animation.enabled = false;
	}

	/// Lets the clips drive the body again, from the pose they were left in.
	public void Resume()
	{
		stopped = false;
		if (animation != null) animation.enabled = shown;
	}
}
