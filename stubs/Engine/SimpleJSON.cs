// Stand-in for SimpleJSON: not the vendor's code; only the members the scripts call. Parsing is handed on to
// System.Text.Json; a missing key or index gives a lazy node (AsInt 0, AsArray empty, == null true) that attaches
// itself to its parent when something is assigned into it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace SimpleJSON
{
	public static class JSON
	{
		// null for empty input; text that is not JSON comes back as a string node holding it
		public static JSONNode Parse(string text)
		{
			if (string.IsNullOrWhiteSpace(text)) return null;
			try
			{
				using var doc = JsonDocument.Parse(text, new JsonDocumentOptions { AllowTrailingCommas = true });
				return Build(doc.RootElement);
			}
			catch (JsonException) { return new JSONData(text); }
		}

		static JSONNode Build(JsonElement e)
		{
			switch (e.ValueKind)
			{
				case JsonValueKind.Object:
					var o = new JSONClass();
					foreach (var p in e.EnumerateObject()) o.Add(p.Name, Build(p.Value));
					return o;
				case JsonValueKind.Array:
					var a = new JSONArray();
					foreach (var v in e.EnumerateArray()) a.Add(Build(v));
					return a;
				case JsonValueKind.String: return new JSONData(e.GetString());
				case JsonValueKind.Null: return new JSONData(null, JSONData.Kind.Null);
				default: return new JSONData(e.GetRawText(), JSONData.Kind.Literal);
			}
		}
	}

	public class JSONNode
	{
		public virtual JSONNode this[string key] { get => new JSONLazy(this, key, -1); set { } }
		public virtual JSONNode this[int index] { get => new JSONLazy(this, null, index); set { } }
		public virtual string Value { get => ""; set { } }
		public virtual int Count => 0;
		public virtual IEnumerable<JSONNode> Childs => Enumerable.Empty<JSONNode>();
		public virtual void Add(string key, JSONNode item) { }
		public void Add(JSONNode item) => Add(null, item);

		public virtual int AsInt
		{
			get
			{
				if (int.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return i;
				return double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? (int)d : 0;
			}
		}
		public virtual float AsFloat => float.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f;
		public virtual double AsDouble => double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0.0;
		public virtual bool AsBool => bool.TryParse(Value, out bool b) ? b : !string.IsNullOrEmpty(Value);
		public virtual JSONArray AsArray => this as JSONArray;
		public virtual JSONClass AsObject => this as JSONClass;

		public override string ToString() { var sb = new StringBuilder(); Write(sb); return sb.ToString(); }
		internal virtual void Write(StringBuilder sb) => sb.Append("null");
		internal static string Quote(string s) => JsonSerializer.Serialize(s, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

		public static implicit operator JSONNode(string s) => s == null ? null : new JSONData(s);
		public static implicit operator string(JSONNode d) => IsNull(d) ? null : d.Value;

		static bool IsNull(object o) => o is null || (o is JSONLazy l && l.Target == null);
		public static bool operator ==(JSONNode a, object b) => (IsNull(a) && IsNull(b)) || ReferenceEquals(a, b);
		public static bool operator !=(JSONNode a, object b) => !(a == b);
		public override bool Equals(object o) => this == o;
		public override int GetHashCode() => base.GetHashCode();
	}

	public class JSONData : JSONNode
	{
		public enum Kind { String, Literal, Null }
		string data;
		readonly Kind kind;
		public JSONData(string data, Kind kind = Kind.String) { this.data = data; this.kind = kind; }
		public override string Value { get => data ?? ""; set => data = value; }
		internal override void Write(StringBuilder sb) => sb.Append(kind == Kind.String ? Quote(Value) : kind == Kind.Null ? "null" : data);
	}

	public class JSONArray : JSONNode
	{
		readonly List<JSONNode> list = new List<JSONNode>();
		public override JSONNode this[int index]
		{
			get => index >= 0 && index < list.Count ? list[index] : base[index];
			set { if (index >= 0 && index < list.Count) list[index] = value; else list.Add(value); }
		}
		public override JSONNode this[string key] { get => base[key]; set => list.Add(value); }
		public override int Count => list.Count;
		public override IEnumerable<JSONNode> Childs => list;
		public override void Add(string key, JSONNode item) => list.Add(item);
		internal override void Write(StringBuilder sb)
		{
			sb.Append('[');
			for (int i = 0; i < list.Count; i++) { if (i > 0) sb.Append(','); Child(sb, list[i]); }
			sb.Append(']');
		}
		internal static void Child(StringBuilder sb, JSONNode n) { if (n is null) sb.Append("null"); else n.Write(sb); }
	}

	public class JSONClass : JSONNode
	{
		readonly List<KeyValuePair<string, JSONNode>> items = new List<KeyValuePair<string, JSONNode>>();
		int Find(string key) => items.FindIndex(p => p.Key == key);
		public override JSONNode this[string key]
		{
			get { int i = Find(key); return i >= 0 ? items[i].Value : base[key]; }
			set => Add(key, value);
		}
		public override JSONNode this[int index]
		{
			get => index >= 0 && index < items.Count ? items[index].Value : base[index];
			set { if (index >= 0 && index < items.Count) items[index] = new KeyValuePair<string, JSONNode>(items[index].Key, value); else Add(null, value); }
		}
		public override int Count => items.Count;
		public override IEnumerable<JSONNode> Childs => items.Select(p => p.Value);
		public override void Add(string key, JSONNode item)
		{
			key ??= Guid.NewGuid().ToString();
			int i = Find(key);
			if (i >= 0) items[i] = new KeyValuePair<string, JSONNode>(key, item); else items.Add(new KeyValuePair<string, JSONNode>(key, item));
		}
		internal override void Write(StringBuilder sb)
		{
			sb.Append('{');
			for (int i = 0; i < items.Count; i++)
			{
				if (i > 0) sb.Append(',');
				sb.Append(Quote(items[i].Key)).Append(':');
				JSONArray.Child(sb, items[i].Value);
			}
			sb.Append('}');
		}
	}

	// stands for a key or index that is not there; becomes a real object/array in its parent on the first write
	class JSONLazy : JSONNode
	{
		readonly JSONNode parent;
		readonly string key;
		readonly int index;
		internal JSONNode Target;
		internal JSONLazy(JSONNode parent, string key, int index) { this.parent = parent; this.key = key; this.index = index; }

		JSONNode Make(JSONNode container)
		{
			if (Target == null)
			{
				Target = container;
				if (key != null) parent[key] = container; else parent[index] = container;
			}
			return Target;
		}
		public override JSONNode this[string k] { get => Target != null ? Target[k] : base[k]; set => Make(new JSONClass())[k] = value; }
		public override JSONNode this[int i] { get => Target != null ? Target[i] : base[i]; set => Make(new JSONArray())[i] = value; }
		public override void Add(string k, JSONNode item) => Make(k == null ? new JSONArray() : new JSONClass()).Add(k, item);
		public override string Value { get => Target != null ? Target.Value : ""; set { } }
		public override int Count => Target != null ? Target.Count : 0;
		public override IEnumerable<JSONNode> Childs => Target != null ? Target.Childs : base.Childs;
		public override JSONArray AsArray => Target != null ? Target.AsArray : new JSONArray();
		public override JSONClass AsObject => Target != null ? Target.AsObject : new JSONClass();
		internal override void Write(StringBuilder sb) { if (Target != null) Target.Write(sb); else sb.Append("null"); }
	}
}
