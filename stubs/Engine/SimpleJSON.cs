// Stand-in for SimpleJSON: not the vendor's code; only the members the scripts call. Parsing is handed on to
// System.Text.Json; a missing key or index gives a node that reads as empty (AsInt 0, AsArray empty, == null true).
using System.Collections.Generic;
using System.Globalization;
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
		internal static readonly JSONNode Missing = new JSONMissing();
		public virtual JSONNode this[string key] => Missing;
		public virtual JSONNode this[int index] => Missing;
		internal virtual string Value => "";
		public virtual int Count => 0;

		public virtual int AsInt
		{
			get
			{
				if (int.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return i;
				return double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? (int)d : 0;
			}
		}
		public virtual float AsFloat => float.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f;
		public virtual bool AsBool => bool.TryParse(Value, out bool b) ? b : !string.IsNullOrEmpty(Value);
		public virtual JSONArray AsArray => this as JSONArray;

		public override string ToString() { var sb = new StringBuilder(); Write(sb); return sb.ToString(); }
		internal virtual void Write(StringBuilder sb) => sb.Append("null");
		internal static string Quote(string s) => JsonSerializer.Serialize(s, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

		public static implicit operator string(JSONNode d) => IsNull(d) ? null : d.Value;

		static bool IsNull(object o) => o is null || o is JSONMissing;
		public static bool operator ==(JSONNode a, object b) => (IsNull(a) && IsNull(b)) || ReferenceEquals(a, b);
		public static bool operator !=(JSONNode a, object b) => !(a == b);
		public override bool Equals(object o) => this == o;
		public override int GetHashCode() => base.GetHashCode();
	}

	sealed class JSONData : JSONNode
	{
		internal enum Kind { String, Literal, Null }
		readonly string data;
		readonly Kind kind;
		internal JSONData(string data, Kind kind = Kind.String) { this.data = data; this.kind = kind; }
		internal override string Value => data ?? "";
		internal override void Write(StringBuilder sb) => sb.Append(kind == Kind.String ? Quote(Value) : kind == Kind.Null ? "null" : data);
	}

	public class JSONArray : JSONNode
	{
		readonly List<JSONNode> list = new List<JSONNode>();
		public override JSONNode this[int index] => index >= 0 && index < list.Count ? list[index] : Missing;
		public override int Count => list.Count;
		internal void Add(JSONNode item) => list.Add(item);
		internal override void Write(StringBuilder sb)
		{
			sb.Append('[');
			for (int i = 0; i < list.Count; i++) { if (i > 0) sb.Append(','); list[i].Write(sb); }
			sb.Append(']');
		}
	}

	sealed class JSONClass : JSONNode
	{
		readonly List<KeyValuePair<string, JSONNode>> items = new List<KeyValuePair<string, JSONNode>>();
		int Find(string key) => items.FindIndex(p => p.Key == key);
		public override JSONNode this[string key] { get { int i = Find(key); return i >= 0 ? items[i].Value : Missing; } }
		public override JSONNode this[int index] => index >= 0 && index < items.Count ? items[index].Value : Missing;
		public override int Count => items.Count;
		internal void Add(string key, JSONNode item)
		{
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
				items[i].Value.Write(sb);
			}
			sb.Append('}');
		}
	}

	// a key or index that is not there: reads as empty (AsInt 0, AsArray empty, == null true)
	sealed class JSONMissing : JSONNode
	{
		public override JSONArray AsArray => new JSONArray();
	}
}
