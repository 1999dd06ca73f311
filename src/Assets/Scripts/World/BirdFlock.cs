using UnityEngine;

// A handful of distant crows built from flat meshes at runtime.
//
// Each bird is a body and two wing panels. Whether the wings beat or glide is driven by Perlin noise per bird,
// so they never flap together. Each bird circles at its own radius, height and speed, and drifts on Perlin noise.
// One material for all of them: one draw group for the sky.
public class BirdFlock : MonoBehaviour
{
	[SerializeField] private int count = 7;
	[SerializeField] private Vector2 radius = new Vector2(16, 38), height = new Vector2(46, 68), speed = new Vector2(7, 10);
	[SerializeField] private float wingSpan = 1f;
	[SerializeField] private Material material;

	class Bird { public Transform root, leftWing, rightWing; public float radius, height, speed, angle, seed, direction; }
	Bird[] birds;

	void Start()
	{
		Mesh body = Flat(new[]
		{
			new Vector3(0, 0, 0.32f), new Vector3(0.08f, 0, 0.02f), new Vector3(0.05f, 0, -0.30f),
			new Vector3(0.12f, 0, -0.42f), new Vector3(-0.12f, 0, -0.42f), new Vector3(-0.05f, 0, -0.30f),
			new Vector3(-0.08f, 0, 0.02f),
		}); // beak, throat, a tail fanned out behind: a crow seen from above

		float half = wingSpan * 0.5f;
		Mesh wing = Flat(new[]
		{
			new Vector3(0, 0, 0.12f), new Vector3(half * 0.55f, 0, 0.10f), new Vector3(half, 0, -0.06f),
			new Vector3(half * 0.8f, 0, -0.16f), new Vector3(0, 0, -0.14f),
		});

		birds = new Bird[count];
		for (int i = 0; i < count; i++)
		{
			var root = new GameObject("Bird_" + i).transform;
			root.SetParent(transform, false);

			Part("Body", body, root, Vector3.one);
			var left = Part("WingL", wing, root, new Vector3(-1, 1, 1));
			var right = Part("WingR", wing, root, Vector3.one);

			birds[i] = new Bird
			{
				root = root, leftWing = left, rightWing = right,
				radius = Random.Range(radius.x, radius.y), height = Random.Range(height.x, height.y),
				speed = Random.Range(speed.x, speed.y), angle = Random.Range(0f, Mathf.PI * 2),
				seed = Random.Range(0f, 100f),
				direction = Random.value < 0.7f ? 1f : -1f, // most circle one way, some the other
			};
		}
	}

	void Update()
	{
		float t = Time.time;
		foreach (var bird in birds)
		{
			// Round the circle at the bird's own speed, while the circle's centre drifts on Perlin noise.
			bird.angle += bird.direction * bird.speed / bird.radius * Time.deltaTime;

			Vector3 wander = new Vector3(
				(Mathf.PerlinNoise(bird.seed, t * 0.01f) - 0.5f) * 30f, 0,
				(Mathf.PerlinNoise(bird.seed + 7, t * 0.01f) - 0.5f) * 30f);
			Vector3 circle = new Vector3(Mathf.Cos(bird.angle), 0, Mathf.Sin(bird.angle)) * bird.radius;
			Vector3 tangent = new Vector3(-Mathf.Sin(bird.angle), 0, Mathf.Cos(bird.angle)) * bird.direction;

			float climb = bird.height + Mathf.Sin(t * 0.25f + bird.seed) * 3f;
			bird.root.localPosition = wander + circle + Vector3.up * climb;
			bird.root.localRotation = Quaternion.LookRotation(tangent) * Quaternion.Euler(0, 0, 18f * bird.direction);

			float beat = Mathf.SmoothStep(0, 1, Mathf.PerlinNoise(bird.seed + 3, t * 0.2f) * 1.6f - 0.3f);
			float sweep = Mathf.Lerp(-8f, Mathf.Sin(t * 9f + bird.seed) * 38f, beat);
			bird.leftWing.localRotation = Quaternion.Euler(0, 0, sweep);
			bird.rightWing.localRotation = Quaternion.Euler(0, 0, -sweep);
		}
	}

	Transform Part(string partName, Mesh mesh, Transform parent, Vector3 scale)
	{
		var go = new GameObject(partName);
		go.transform.SetParent(parent, false);
		go.transform.localScale = scale;
		var filter = go.AddComponent<MeshFilter>();
		filter.sharedMesh = mesh;
		var renderer = go.AddComponent<MeshRenderer>();
		renderer.sharedMaterial = material;
		renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		return go.transform;
	}

	// A flat fan of triangles out of the polygon's first corner, with normals and bounds recomputed.
	static Mesh Flat(Vector3[] outline)
	{
		var triangles = new int[(outline.Length - 2) * 3];
		for (int i = 0; i < outline.Length - 2; i++)
		{
			triangles[i * 3] = 0;
			triangles[i * 3 + 1] = i + 1;
			triangles[i * 3 + 2] = i + 2;
		}

		var mesh = new Mesh { vertices = outline, triangles = triangles };
		mesh.RecalculateNormals();
		mesh.RecalculateBounds();
		return mesh;
	}
}
