// Stand-in for UnityEngine rendering, camera and collider types (Camera, Renderer, MeshRenderer, MeshFilter, Mesh,
// Material, Shader, Collider, BoxCollider, TextAsset, Gizmos): not the vendor's code; only the members the scripts
// call. Nothing is drawn: these keep the state the scripts read back.
using System.Collections.Generic;

namespace UnityEngine
{
	public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3 }

	public class Camera : Behaviour
	{
		public float orthographicSize = 5f;
		public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
		public int cullingMask = -1;
		public float depth;
		public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
		public float nearClipPlane = 0.3f;

		// the first enabled camera, on an active object, tagged "MainCamera"
		public static Camera main
		{
			get
			{
				foreach (Camera c in FindObjectsOfType(typeof(Camera)))
					if (c.enabled && c.gameObject.activeInHierarchy && c.gameObject.tag == "MainCamera") return c;
				return null;
			}
		}

		float Aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;

		// orthographic projection over the whole screen; screen z is the distance in front of the camera
		public Vector3 ScreenToWorldPoint(Vector3 p)
		{
			Vector3 local = new Vector3((p.x / Screen.width * 2f - 1f) * orthographicSize * Aspect,
				(p.y / Screen.height * 2f - 1f) * orthographicSize, p.z);
			return transform.position + transform.rotation * local;
		}

		public Vector3 WorldToScreenPoint(Vector3 p)
		{
			Vector3 local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
			return new Vector3((local.x / (orthographicSize * Aspect) + 1f) * 0.5f * Screen.width,
				(local.y / orthographicSize + 1f) * 0.5f * Screen.height, local.z);
		}
	}

	public class Shader : Object
	{
		static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
		public static Shader Find(string name)
		{
			if (!byName.TryGetValue(name, out Shader s)) byName[name] = s = new Shader { name = name };
			return s;
		}
	}

	public class Material : Object
	{
		public Shader shader;
		public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
		internal Material(Material source) { shader = source.shader; name = source.name; }
	}

	public class Renderer : Component
	{
		public bool enabled = true;
		Material shared, own;
		public Material sharedMaterial { get => shared; set { shared = value; own = null; } }
		// like Unity, the first read gives this renderer its own copy of the shared material
		public Material material
		{
			get
			{
				if (own == null && shared != null) { own = new Material(shared) { name = shared.name + " (Instance)" }; shared = own; }
				return own;
			}
			set { shared = own = value; }
		}
	}

	public class MeshRenderer : Renderer { }

	public class Mesh : Object
	{
		public Vector3[] vertices = new Vector3[0];
		public Vector2[] uv = new Vector2[0];
		public int[] triangles = new int[0];
		public void Clear() { vertices = new Vector3[0]; uv = new Vector2[0]; triangles = new int[0]; }
	}

	public class MeshFilter : Component
	{
		public Mesh mesh;
	}

	public class Collider : Component
	{
		public bool enabled = true;
		public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
	}

	public class BoxCollider : Collider
	{
		public Vector3 size = Vector3.one;
		// world box: size scaled by the transform (rotation ignored: the game's colliders are axis-aligned)
		public override Bounds bounds
		{
			get
			{
				Vector3 s = transform.lossyScale;
				return new Bounds(transform.position, new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), Mathf.Abs(size.z * s.z)));
			}
		}
	}

	public class TextAsset : Object
	{
		public TextAsset(string text) { this.text = text; }
		public string text { get; }
	}

	public static class Gizmos
	{
		public static Color color { get; set; }
		public static void DrawLine(Vector3 from, Vector3 to) { }
		public static void DrawSphere(Vector3 center, float radius) { }
		public static void DrawCube(Vector3 center, Vector3 size) { }
	}
}
