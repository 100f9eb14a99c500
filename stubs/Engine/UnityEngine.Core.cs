// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour, Transform,
// coroutine yields): not the vendor's code; only the members the scripts call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class Object
	{
		internal bool destroyed;
		string objectName;

		public virtual string name { get => objectName; set => objectName = value; }
		public override string ToString() => name + " (" + GetType().FullName + ")";

		internal static bool Dead(Object o) => (object)o == null || o.destroyed;
		public static implicit operator bool(Object o) => !Dead(o);
		public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
		public static bool operator !=(Object a, Object b) => !(a == b);
		public override bool Equals(object o) => (o == null || o is Object) && this == (Object)o;
		public override int GetHashCode() => base.GetHashCode();
		internal Object ShallowCopy() => (Object)MemberwiseClone();

		public static Object Instantiate(Object original) => Scene.Clone(original, false, default, default);
		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Scene.Clone(original, true, position, rotation);
		public static void Destroy(Object obj, float t = 0f) => Scene.Destroy(obj, t);
		public static void DestroyObject(Object obj, float t = 0f) => Scene.Destroy(obj, t);
		public static void DontDestroyOnLoad(Object target)
		{
			GameObject go = target as GameObject ?? (target as Component)?.gameObject;
			if (go != null) go.keep = true;
		}
		public static Object FindObjectOfType(Type type) => Scene.FindObjects(type).FirstOrDefault();
		public static Object[] FindObjectsOfType(Type type) => Scene.FindObjects(type).ToArray();
	}

	public sealed class GameObject : Object
	{
		internal readonly List<Component> comps = new List<Component>();
		internal bool active = true, keep, prefab, held, live;
		public Transform transform { get; }
		public GameObject gameObject => this;
		public string tag { get; set; } = "Untagged";

		public GameObject() : this("New Game Object") { }
		public GameObject(string name)
		{
			this.name = name;
			held = Scene.building;
			live = !held;
			transform = new Transform();
			Attach(transform);
			Scene.objects.Add(this);
		}

		public bool activeSelf => active;
		internal bool ActiveChain => active && (transform.parentT == null || transform.parentT.go.ActiveChain);
		internal bool InPrefab => prefab || (transform.parentT != null && transform.parentT.go.InPrefab);
		public bool activeInHierarchy => !destroyed && ActiveChain && !InPrefab;

		public void SetActive(bool value)
		{
			if (active == value) return;
			active = value;
			Scene.Refresh(this);
		}

		internal void Attach(Component c)
		{
			c.go = this;
			comps.Add(c);
			if (c is MonoBehaviour mb) Scene.behaviours.Add(mb);
		}
		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
		public Component AddComponent(string className) => AddComponent(Scene.TypeByName(className));
		public Component AddComponent(Type componentType)
		{
			var c = (Component)Activator.CreateInstance(componentType, true);
			Attach(c);
			if (c is MonoBehaviour mb) Scene.Sync(mb);
			return c;
		}

		public T GetComponent<T>()
		{
			foreach (var c in comps) if (c is T t) return t;
			return default;
		}
		public Component GetComponent(string type)
		{
			foreach (var c in comps)
				for (var k = c.GetType(); k != typeof(Object); k = k.BaseType)
					if (k.Name == type) return c;
			return null;
		}
		public T[] GetComponents<T>() => comps.OfType<T>().ToArray();
		public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
		public T[] GetComponentsInChildren<T>(bool includeInactive = false)
		{
			var found = new List<T>();
			Collect(this, includeInactive, found);
			return found.ToArray();
		}
		static void Collect<T>(GameObject g, bool includeInactive, List<T> found)
		{
			if (!includeInactive && !g.ActiveChain) return;
			foreach (var c in g.comps) if (c is T t) found.Add(t);
			foreach (var ch in g.transform.children) Collect(ch.go, includeInactive, found);
		}

		public void SendMessage(string methodName) => SendMessage(methodName, null);
		public void SendMessage(string methodName, object value)
		{
			if (!activeInHierarchy) return;
			bool received = false;
			foreach (var mb in comps.OfType<MonoBehaviour>().ToArray())
			{
				var m = Scene.Method(mb.GetType(), methodName);
				if (m == null) continue;
				received = true;
				Scene.Call(mb, m, new[] { value });
			}
			if (!received) Debug.LogError("SendMessage " + methodName + " has no receiver!");
		}

		public AudioSource audio => GetComponent<AudioSource>();
		public Collider collider => GetComponent<Collider>();

		public static GameObject Find(string name)
		{
			var parts = name.Split('/');
			bool rootOnly = name.StartsWith("/");
			if (rootOnly) parts = parts.Skip(1).ToArray();
			foreach (var go in Scene.objects.ToArray())
			{
				if (go.name != parts[0] || !go.activeInHierarchy || (rootOnly && go.transform.parentT != null)) continue;
				var t = parts.Length == 1 ? go.transform : go.transform.FindChild(string.Join("/", parts.Skip(1)));
				if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
			}
			return null;
		}
		public static GameObject FindWithTag(string tag) => Scene.objects.FirstOrDefault(g => g.tag == tag && g.activeInHierarchy);
	}

	public class Component : Object
	{
		internal GameObject go;
		public GameObject gameObject => go;
		public Transform transform => go.transform;
		public override string name { get => go.name; set => go.name = value; }
		public T GetComponent<T>() => go.GetComponent<T>();
		public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
		public Renderer renderer => GetComponent<Renderer>();
		public AudioSource audio => GetComponent<AudioSource>();
	}

	public class Behaviour : Component
	{
		bool isEnabled = true;
		public bool enabled
		{
			get => isEnabled;
			set
			{
				if (isEnabled == value) return;
				isEnabled = value;
				if (this is MonoBehaviour mb && go != null) Scene.Sync(mb);
			}
		}
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool awoken, on, started, syncing;

		public Coroutine StartCoroutine(IEnumerator routine) => Scene.StartCoroutine(this, routine);
		public Coroutine StartCoroutine(string methodName)
		{
			var m = Scene.Method(GetType(), methodName);
			if (m == null) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
			return StartCoroutine(Scene.Call(this, m, null, false) as IEnumerator);
		}
		public void Invoke(string methodName, float time) => InvokeRepeating(methodName, time, 0f);
		public void InvokeRepeating(string methodName, float time, float repeatRate) =>
			Scene.invokes.Add(new Scene.Invocation { target = this, method = methodName, due = Scene.now + time, rate = repeatRate, frame = Scene.frame });
		public static void print(object message) => Debug.Log(message);
	}

	public class Transform : Component
	{
		internal Transform parentT;
		internal readonly List<Transform> children = new List<Transform>();
		public Vector3 localPosition { get; set; }
		public Quaternion localRotation { get; set; } = Quaternion.identity;
		public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

		public Transform parent
		{
			get => parentT;
			set
			{
				if (ReferenceEquals(value, parentT)) return;
				Vector3 pos = position, scale = lossyScale;
				Quaternion rot = rotation;
				parentT?.children.Remove(this);
				parentT = value;
				value?.children.Add(this);
				position = pos;
				rotation = rot;
				localScale = value == null ? scale : Div(scale, value.lossyScale);
				Scene.Refresh(go);
			}
		}
		public int childCount => children.Count;
		public Transform GetChild(int index) => children[index];
		public Transform FindChild(string name)
		{
			Transform t = this;
			foreach (var part in name.Split('/'))
				if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
			return t;
		}

		public Vector3 position
		{
			get => parentT == null ? localPosition : parentT.ToWorld(localPosition);
			set => localPosition = parentT == null ? value : parentT.ToLocal(value);
		}
		public Quaternion rotation
		{
			get => parentT == null ? localRotation : parentT.rotation * localRotation;
			set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
		}
		public Vector3 lossyScale => parentT == null ? localScale : Scale(parentT.lossyScale, localScale);
		public void Rotate(Vector3 eulerAngles) => localRotation = localRotation * Quaternion.Euler(eulerAngles);

		Vector3 ToWorld(Vector3 p)
		{
			var v = localRotation * Scale(localScale, p) + localPosition;
			return parentT == null ? v : parentT.ToWorld(v);
		}
		Vector3 ToLocal(Vector3 p)
		{
			if (parentT != null) p = parentT.ToLocal(p);
			return Div(Quaternion.Inverse(localRotation) * (p - localPosition), localScale);
		}
		static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
		static float Div(float a, float b) => b == 0f ? 0f : a / b;
		static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(Div(a.x, b.x), Div(a.y, b.y), Div(a.z, b.z));
	}

	public sealed class WaitForSeconds
	{
		internal readonly float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}

	public sealed class Coroutine
	{
		internal MonoBehaviour owner;
		internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		internal bool done;
		internal int readyFrame;
		internal double readyTime;
		internal Coroutine waitFor;
		internal readonly List<Coroutine> waiters = new List<Coroutine>();
	}
}
