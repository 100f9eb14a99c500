// Stand-in for UnityEngine's player loop (messages by name, coroutines, Invoke, Instantiate, Destroy, level loading)
// and the hooks the host drives it with: not the vendor's code; only what the scripts rely on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public static class EngineHost
	{
		public static Action<string> BuildLevel;
		public static string[] Levels = { "Splash", "TitleScreen" };
		public static readonly List<Exception> Exceptions = new List<Exception>();

		public static void Step(float dt) => Scene.Step(dt);
		public static void Quit()
		{
			Scene.SendAll("OnApplicationQuit");
			PlayerPrefs.Save();
		}
		public static void Pause(bool paused) => Scene.SendAll("OnApplicationPause", paused);
		public static void SetTouches(params Touch[] touches)
		{
			Input.list = touches;
			if (touches.Length > 0) Input.mouse = new Vector3(touches[0].position.x, touches[0].position.y, 0f);
		}
		public static void Reset()
		{
			foreach (var go in Scene.objects.ToArray()) if (go.transform.parentT == null) Scene.DestroyNow(go);
			Scene.objects.Clear();
			Scene.behaviours.Clear();
			Scene.running.Clear();
			Scene.invokes.Clear();
			Scene.doomed.Clear();
			Scene.pendingLevel = null;
			Scene.loading = Scene.building = Scene.inFixed = false;
			Scene.now = Scene.fixedNow = 0;
			Scene.frame = 0;
			Resources.assets.Clear();
			Input.list = new Touch[0];
			Input.mouse = default;
			Application.loadedLevelName = "";
			PlayerPrefs.store = null;
			Exceptions.Clear();
		}
	}

	internal static class Scene
	{
		internal class Invocation { internal MonoBehaviour target; internal string method; internal double due; internal float rate; internal int frame; }
		internal sealed class Msg { internal MethodInfo m; internal int parameterCount; }

		internal static readonly List<GameObject> objects = new List<GameObject>();
		internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		internal static readonly List<Coroutine> running = new List<Coroutine>();
		internal static readonly List<Invocation> invokes = new List<Invocation>();
		internal static readonly List<(Object obj, double due)> doomed = new List<(Object, double)>();
		internal static double now, fixedNow;
		internal static int frame;
		internal static bool inFixed, building, loading;
		internal static string pendingLevel;
		internal const float FixedStep = 0.02f;

		internal static void Step(float dt)
		{
			frame++;
			now += dt;
			RunStarts();
			while (fixedNow + FixedStep <= now + 1e-9)
			{
				fixedNow += FixedStep;
				inFixed = true;
				Time.deltaTime = FixedStep;
				Each("FixedUpdate");
				inFixed = false;
				RunStarts();
			}
			Time.deltaTime = dt;
			Each("Update");
			foreach (var inv in invokes.ToArray())
			{
				if (Object.Dead(inv.target)) { invokes.Remove(inv); continue; }
				if (inv.due > now + 1e-9 || inv.frame >= frame) continue;
				if (inv.rate > 0f) inv.due += inv.rate; else invokes.Remove(inv);
				var m = Method(inv.target.GetType(), inv.method);
				if (m == null) Debug.LogError("Trying to Invoke method: " + inv.target.GetType().Name + "." + inv.method + " couldn't be called.");
				else Call(inv.target, m, null, false);
			}
			foreach (var co in running.ToArray())
				if (!co.done && co.waitFor == null && frame >= co.readyFrame && now + 1e-9 >= co.readyTime) Advance(co);
			Each("LateUpdate");
			for (int i = 0; i < doomed.Count; i++)
				if (doomed[i].due <= now + 1e-9) { var o = doomed[i].obj; doomed.RemoveAt(i--); DestroyNow(o); }
			if (pendingLevel != null) LoadLevel();
			behaviours.RemoveAll(b => b.destroyed);
			running.RemoveAll(c => c.done);
		}

		static void RunStarts()
		{
			for (bool again = true; again;)
			{
				again = false;
				foreach (var mb in behaviours.ToArray())
					if (mb.on && !mb.started && !mb.destroyed) { mb.started = again = true; Send(mb, "Start"); }
			}
		}

		static void Each(string message)
		{
			foreach (var mb in behaviours.ToArray())
				if (mb.on && mb.started && !mb.destroyed) Send(mb, message);
		}

		internal static void SendAll(string message, params object[] args)
		{
			foreach (var mb in behaviours.ToArray())
				if (mb.on && !mb.destroyed) Send(mb, message, args);
		}

		static void LoadLevel()
		{
			string level = pendingLevel;
			pendingLevel = null;
			loading = true;
			foreach (var go in objects.ToArray())
				if (go.transform.parentT == null && !go.keep && !go.prefab) DestroyNow(go);
			Application.loadedLevelName = level;
			building = true;
			try { EngineHost.BuildLevel?.Invoke(level); }
			finally { building = false; }
			foreach (var go in objects) go.held = false;
			foreach (var go in objects.ToArray()) if (go.transform.parentT == null) Refresh(go);
			SendAll("OnLevelWasLoaded", Array.IndexOf(EngineHost.Levels, level));
			loading = false;
		}

		// Activation: Awake on first activation, OnEnable/OnDisable as enabled && activeInHierarchy changes.
		internal static void Refresh(GameObject go)
		{
			if (go.destroyed) return;
			bool live = go.activeInHierarchy && !go.held;
			if (go.live && !live)
				foreach (var c in go.comps) if (c is MonoBehaviour mb) StopCoroutines(mb);
			go.live = live;
			foreach (var c in go.comps.ToArray()) if (c is MonoBehaviour mb) Sync(mb);
			foreach (var ch in go.transform.children.ToArray()) Refresh(ch.go);
		}

		internal static void Sync(MonoBehaviour mb)
		{
			if (mb.syncing || mb.destroyed) return;
			mb.syncing = true;
			try
			{
				if (mb.go.live && !mb.awoken) { mb.awoken = true; Send(mb, "Awake"); }
				bool want = mb.go.live && mb.enabled && !mb.destroyed;
				if (want && !mb.on) { mb.on = true; Send(mb, "OnEnable"); }
				else if (!want && mb.on) { mb.on = false; Send(mb, "OnDisable"); }
			}
			finally { mb.syncing = false; }
		}

		static readonly Dictionary<(Type, string), Msg> methods = new Dictionary<(Type, string), Msg>();
		internal static Msg Method(Type type, string name)
		{
			if (methods.TryGetValue((type, name), out var msg)) return msg;
			MethodInfo m = null;
			for (var k = type; k != null && m == null; k = k.BaseType)
				m = k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
					.FirstOrDefault(x => x.Name == name && !x.IsGenericMethodDefinition);
			return methods[(type, name)] = m == null ? null : new Msg { m = m, parameterCount = m.GetParameters().Length };
		}
		static void Send(MonoBehaviour mb, string message, params object[] args)
		{
			var msg = Method(mb.GetType(), message);
			if (msg != null) Call(mb, msg, args);
		}

		internal static object Call(MonoBehaviour mb, Msg msg, object[] args, bool runCoroutine = true)
		{
			try
			{
				var result = msg.m.Invoke(mb, msg.parameterCount == 0 ? null : args);
				if (runCoroutine && result is IEnumerator e) StartCoroutine(mb, e);
				return result;
			}
			catch (TargetInvocationException ex) { Report(ex.InnerException); }
			catch (ArgumentException ex) { Report(ex); }
			catch (TargetParameterCountException ex) { Report(ex); }
			return null;
		}

		internal static void Report(Exception ex)
		{
			Console.Error.WriteLine("Exception: " + ex);
			EngineHost.Exceptions.Add(ex);
		}

		internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine)
		{
			if (routine == null) return null;
			if (!mb.gameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + mb.name + "' is inactive!");
				return null;
			}
			var co = new Coroutine { owner = mb };
			co.stack.Push(routine);
			running.Add(co);
			Advance(co);
			return co;
		}

		// Runs a coroutine up to its next yield: nested IEnumerators run inline, a Coroutine is waited for.
		static void Advance(Coroutine co)
		{
			while (!co.done)
			{
				if (co.owner.destroyed) { co.done = true; return; }
				var e = co.stack.Peek();
				bool more;
				try { more = e.MoveNext(); }
				catch (Exception ex) { Report(ex); Finish(co); return; }
				if (!more)
				{
					co.stack.Pop();
					if (co.stack.Count == 0) { Finish(co); return; }
					continue;
				}
				object y = e.Current;
				if (y is IEnumerator sub) { co.stack.Push(sub); continue; }
				if (y is Coroutine other)
				{
					if (other.done) continue;
					co.waitFor = other;
					other.waiters.Add(co);
					return;
				}
				co.readyFrame = frame + 1;
				co.readyTime = y is WaitForSeconds w ? now + w.seconds : 0;
				return;
			}
		}

		static void Finish(Coroutine co)
		{
			co.done = true;
			co.stack.Clear();
			foreach (var w in co.waiters.ToArray())
				if (!w.done && w.waitFor == co) { w.waitFor = null; Advance(w); }
			co.waiters.Clear();
		}

		internal static void StopCoroutines(MonoBehaviour mb)
		{
			foreach (var co in running) if (co.owner == (object)mb) co.done = true;
		}

		internal static void Destroy(Object obj, float t)
		{
			if (!Object.Dead(obj)) doomed.Add((obj, now + t));
		}

		internal static void DestroyNow(Object obj)
		{
			if (Object.Dead(obj)) return;
			if (obj is GameObject g)
			{
				foreach (var c in g.comps.ToArray()) if (c is MonoBehaviour mb) Down(mb);
				foreach (var ch in g.transform.children.ToArray()) DestroyNow(ch.go);
				g.transform.parentT?.children.Remove(g.transform);
				foreach (var c in g.comps) c.destroyed = true;
				g.destroyed = true;
				objects.Remove(g);
			}
			else if (obj is Component c)
			{
				if (c is Transform) return;
				if (c is MonoBehaviour mb) Down(mb);
				c.go.comps.Remove(c);
				c.destroyed = true;
			}
			else obj.destroyed = true;
		}

		static void Down(MonoBehaviour mb)
		{
			StopCoroutines(mb);
			if (mb.on) { mb.on = false; Send(mb, "OnDisable"); }
			if (mb.awoken) Send(mb, "OnDestroy");
		}

		internal static IEnumerable<Object> FindObjects(Type type)
		{
			foreach (var go in objects.ToArray())
			{
				if (!go.activeInHierarchy) continue;
				if (type.IsInstanceOfType(go)) yield return go;
				foreach (var c in go.comps) if (type.IsInstanceOfType(c)) yield return c;
			}
		}

		static readonly Dictionary<string, Type> typesByName = new Dictionary<string, Type>();
		internal static Type TypeByName(string name)
		{
			if (typesByName.TryGetValue(name, out var type)) return type;
			foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type[] types;
				try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
				type = types.FirstOrDefault(t => t.Name == name && typeof(Component).IsAssignableFrom(t));
				if (type != null) break;
			}
			return typesByName[name] = type ?? throw new ArgumentException("AddComponent: no component class named " + name);
		}

		// Instantiate: clone the hierarchy, copy each component's fields (references into the hierarchy remapped to the
		// clones; arrays, lists and [Serializable] classes copied; other objects keep the clone's own initial value).
		internal static Object Clone(Object original, bool place, Vector3 position, Quaternion rotation)
		{
			if (Object.Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
			var root = original as GameObject ?? (original as Component)?.gameObject;
			if (root == null)
			{
				var copy = original.ShallowCopy();
				copy.name = original.name + "(Clone)";
				return copy;
			}
			var map = new Dictionary<Object, Object>();
			var pairs = new List<(Component from, Component to)>();
			var clone = CloneTree(root, null, map, pairs);
			foreach (var (from, to) in pairs)
				foreach (var f in Fields(from.GetType()))
					if (TryCopy(f.GetValue(from), map, 0, out var v)) f.SetValue(to, v);
			clone.name = root.name + "(Clone)";
			clone.transform.localPosition = place ? position : root.transform.position;
			clone.transform.localRotation = place ? rotation : root.transform.rotation;
			Refresh(clone);
			return map[original];
		}

		static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
		{
			var dst = new GameObject(src.name) { tag = src.tag, active = src.active, live = false };
			map[src] = dst;
			map[src.transform] = dst.transform;
			dst.transform.localPosition = src.transform.localPosition;
			dst.transform.localRotation = src.transform.localRotation;
			dst.transform.localScale = src.transform.localScale;
			if (parent != null) { dst.transform.parentT = parent; parent.children.Add(dst.transform); }
			foreach (var c in src.comps)
			{
				if (c is Transform) continue;
				var copy = (Component)Activator.CreateInstance(c.GetType(), true);
				dst.Attach(copy);
				map[c] = copy;
				pairs.Add((c, copy));
			}
			foreach (var ch in src.transform.children) CloneTree(ch.go, dst.transform, map, pairs);
			return dst;
		}

		static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
		static FieldInfo[] Fields(Type type)
		{
			if (fieldCache.TryGetValue(type, out var fields)) return fields;
			var list = new List<FieldInfo>();
			for (var k = type; k != null && k != typeof(Component) && k != typeof(object); k = k.BaseType)
				if (k != typeof(MonoBehaviour))
					list.AddRange(k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
						.Where(f => !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false)));
			return fieldCache[type] = list.ToArray();
		}

		static bool TryCopy(object value, Dictionary<Object, Object> map, int depth, out object result)
		{
			result = value;
			if (value == null || value is string) return true;
			if (value is Object o) { result = map.TryGetValue(o, out var m) ? m : o; return true; }
			if (value is Delegate) return false;
			var type = value.GetType();
			if (type.IsValueType) return true;
			if (value is Array a && type.GetArrayRank() == 1)
			{
				var copy = Array.CreateInstance(type.GetElementType(), a.Length);
				for (int i = 0; i < a.Length; i++) { TryCopy(a.GetValue(i), map, depth, out var e); copy.SetValue(e, i); }
				result = copy;
				return true;
			}
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
			{
				var copy = (IList)Activator.CreateInstance(type);
				foreach (var item in (IList)value) { TryCopy(item, map, depth, out var e); copy.Add(e); }
				result = copy;
				return true;
			}
			if (type.IsDefined(typeof(SerializableAttribute), false) && depth < 8 && !(type.Namespace ?? "").StartsWith("System"))
			{
				result = memberwiseClone.Invoke(value, null);
				for (var k = type; k != null && k != typeof(object); k = k.BaseType)
					foreach (var f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
						if (TryCopy(f.GetValue(value), map, depth + 1, out var e)) f.SetValue(result, e);
				return true;
			}
			return false;
		}
		static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
	}
}
