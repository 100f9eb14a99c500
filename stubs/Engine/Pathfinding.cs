// Stand-in for the A* Pathfinding Project (Pro 3.x: grid graph with tags and penalties, flood paths): not the vendor's code;
// only the members the scripts call. One grid graph in the cartesian x/y plane; a path is computed when it is started,
// its callback runs in AstarPath.WaitForPath or the next AstarPath Update, in start order.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pathfinding
{
	public delegate void OnPathDelegate(Path p);

	public class GraphNode
	{
		public uint Tag;
		internal uint Penalty;
		internal bool Walkable = true;
		internal Vector3 position;
		internal int x, y, index;
	}

	public class GraphUpdateObject
	{
		internal readonly Bounds bounds;
		public int addPenalty;
		public bool modifyWalkability, setWalkability, modifyTag;
		public int setTag;
		public bool updatePhysics = true;  // re-check the area's obstacles first: none in this stand-in, so walkable, no penalty
		public GraphUpdateObject(Bounds b) { bounds = b; }
	}

	public class StartEndModifier
	{
		public enum Exactness { SnapToNode, Original }
		public Exactness exactEndPoint = Exactness.SnapToNode;
	}

	public abstract class Path
	{
		public List<Vector3> vectorPath = new List<Vector3>();
		public List<GraphNode> path = new List<GraphNode>();
		public bool error;
		internal OnPathDelegate callback;
		internal int[] tagPenalties = new int[32];
		internal StartEndModifier.Exactness exactEnd;
		internal Vector3 startPoint, endPoint;
		readonly List<object> claims = new List<object>();

		public void Claim(object o) { claims.Add(o); }
		public void Release(object o) { if (!claims.Remove(o)) Debug.LogError("Path.Release by an object that has not claimed it: " + o); }

		internal abstract void Calculate(AstarPath a);

		internal void Finish(List<GraphNode> nodes)
		{
			if (nodes == null) { error = true; return; }
			path = nodes;
			foreach (GraphNode n in nodes) vectorPath.Add(n.position);
			if (exactEnd == StartEndModifier.Exactness.Original && vectorPath.Count > 0) vectorPath[vectorPath.Count - 1] = endPoint;
		}
	}

	sealed class ABPath : Path
	{
		internal ABPath(Vector3 start, Vector3 end) { startPoint = start; endPoint = end; }
		internal override void Calculate(AstarPath a)
		{
			GraphNode s = a.GetNearest(startPoint), e = a.GetNearest(endPoint);
			if (s == null || e == null) { error = true; return; }
			List<GraphNode> nodes = a.Trace(a.Search(s, e, tagPenalties), e, s);
			nodes?.Reverse();
			Finish(nodes);
		}
	}

	public class FloodPath : Path
	{
		internal int[] parent;
		internal GraphNode origin;
		public static FloodPath Construct(Vector3 start, OnPathDelegate callback) { return new FloodPath { startPoint = start, endPoint = start, callback = callback }; }
		internal override void Calculate(AstarPath a)
		{
			origin = a.GetNearest(startPoint);
			if (origin == null) { error = true; return; }
			parent = a.Search(origin, null, tagPenalties);
			Finish(new List<GraphNode> { origin });
		}
	}

	public class FloodPathTracer : Path
	{
		FloodPath flood;
		public static FloodPathTracer Construct(Vector3 start, FloodPath flood, OnPathDelegate callback)
		{
			return new FloodPathTracer { startPoint = start, endPoint = flood != null ? flood.startPoint : start, flood = flood, callback = callback };
		}
		internal override void Calculate(AstarPath a)
		{
			if (flood == null || flood.parent == null) { error = true; return; }
			Finish(a.Trace(flood.parent, a.GetNearest(startPoint), flood.origin));
		}
	}
}

public class Seeker : MonoBehaviour
{
	public int[] tagPenalties = new int[32];
	public Pathfinding.StartEndModifier startEndModifier = new Pathfinding.StartEndModifier();

	public Pathfinding.Path StartPath(Vector3 start, Vector3 end, Pathfinding.OnPathDelegate callback)
	{
		return StartPath(new Pathfinding.ABPath(start, end), callback);
	}

	public Pathfinding.Path StartPath(Pathfinding.Path p, Pathfinding.OnPathDelegate callback)
	{
		p.callback = callback;
		p.tagPenalties = (int[])tagPenalties.Clone();
		p.exactEnd = startEndModifier.exactEndPoint;
		AstarPath.StartPath(p, false);
		return p;
	}
}

public class AstarPath : MonoBehaviour
{
	public static AstarPath active;
	// the grid graph (set by the host like the inspector would): width x depth nodes of nodeSize, node (x,y) centred at
	// origin + ((x+0.5)*nodeSize, (y+0.5)*nodeSize, 0)
	public int width, depth;
	public float nodeSize = 1f;
	public Vector3 origin;
	Pathfinding.GraphNode[] nodes;
	static readonly List<Pathfinding.Path> pending = new List<Pathfinding.Path>();
	static readonly int[] DX = { 1, -1, 0, 0, 1, -1, 1, -1 }, DY = { 0, 0, 1, -1, 1, 1, -1, -1 };

	void Awake() { active = this; }
	void OnDestroy() { if (active == this) { active = null; pending.Clear(); } }
	void Update() { while (pending.Count > 0) Return(0); }

	Pathfinding.GraphNode[] Nodes { get { if (nodes == null) Scan(); return nodes; } }

	void Scan()
	{
		if (width <= 0 || depth <= 0) Debug.LogError("AstarPath: grid graph size not set");
		nodes = new Pathfinding.GraphNode[Math.Max(0, width) * Math.Max(0, depth)];
		for (int i = 0; i < nodes.Length; i++)
		{
			int x = i % width, y = i / width;
			nodes[i] = new Pathfinding.GraphNode { x = x, y = y, index = i, position = origin + new Vector3((x + 0.5f) * nodeSize, (y + 0.5f) * nodeSize, 0f) };
		}
	}

	public static void StartPath(Pathfinding.Path p, bool pushToFront)
	{
		if (active == null) p.error = true;
		else p.Calculate(active);
		if (p.callback == null) return;
		if (pushToFront) pending.Insert(0, p); else pending.Add(p);
	}

	public static void WaitForPath(Pathfinding.Path p)
	{
		for (int i = pending.IndexOf(p); i >= 0; i--) Return(0);
	}

	static void Return(int i)
	{
		Pathfinding.Path p = pending[i];
		pending.RemoveAt(i);
		p.callback(p);
	}

	public void UpdateGraphs(Pathfinding.GraphUpdateObject o)
	{
		Pathfinding.GraphNode[] ns = Nodes;
		Vector3 min = o.bounds.min - origin, max = o.bounds.max - origin;
		int x0 = Math.Max(0, (int)Math.Ceiling(min.x / nodeSize - 0.5f)), x1 = Math.Min(width - 1, (int)Math.Floor(max.x / nodeSize - 0.5f));
		int y0 = Math.Max(0, (int)Math.Ceiling(min.y / nodeSize - 0.5f)), y1 = Math.Min(depth - 1, (int)Math.Floor(max.y / nodeSize - 0.5f));
		for (int y = y0; y <= y1; y++)
			for (int x = x0; x <= x1; x++)
			{
				Pathfinding.GraphNode n = ns[y * width + x];
				if (o.updatePhysics) { n.Walkable = true; n.Penalty = 0; }
				if (o.modifyWalkability) n.Walkable = o.setWalkability;
				if (o.modifyTag) n.Tag = (uint)o.setTag;
				n.Penalty = (uint)Math.Max(0L, n.Penalty + (long)o.addPenalty);
			}
	}

	// nearest walkable node to p (x/y plane)
	internal Pathfinding.GraphNode GetNearest(Vector3 p)
	{
		Pathfinding.GraphNode[] ns = Nodes;
		if (ns.Length == 0) return null;
		int cx = Mathf.Clamp(Mathf.FloorToInt((p.x - origin.x) / nodeSize), 0, width - 1), cy = Mathf.Clamp(Mathf.FloorToInt((p.y - origin.y) / nodeSize), 0, depth - 1);
		Pathfinding.GraphNode best = ns[cy * width + cx];
		if (best.Walkable) return best;
		best = null;
		float bd = float.MaxValue;
		foreach (Pathfinding.GraphNode n in ns)
		{
			float dx = n.position.x - p.x, dy = n.position.y - p.y;
			if (n.Walkable && dx * dx + dy * dy < bd) { bd = dx * dx + dy * dy; best = n; }
		}
		return best;
	}

	// A* from start to goal (goal null: flood over the whole graph); 8 neighbours, no corner cutting; entering a node costs
	// the step (1000 per nodeSize, 1414 diagonal) + its penalty + tagPenalties[its tag]. Returns each node's parent index.
	internal int[] Search(Pathfinding.GraphNode start, Pathfinding.GraphNode goal, int[] tagPenalties)
	{
		Pathfinding.GraphNode[] ns = Nodes;
		long[] g = new long[ns.Length];
		int[] parent = new int[ns.Length];
		bool[] closed = new bool[ns.Length];
		Array.Fill(g, long.MaxValue);
		Array.Fill(parent, -1);
		long straight = (long)Math.Round(nodeSize * 1000), diag = (long)Math.Round(nodeSize * 1414);
		Func<Pathfinding.GraphNode, long> h = n => {
			if (goal == null) return 0;
			long dx = Math.Abs(n.x - goal.x), dy = Math.Abs(n.y - goal.y);
			return straight * Math.Max(dx, dy) + (diag - straight) * Math.Min(dx, dy);
		};
		PriorityQueue<int, (long, int)> open = new PriorityQueue<int, (long, int)>();
		int serial = 0;
		g[start.index] = 0;
		open.Enqueue(start.index, (h(start), serial++));
		while (open.TryDequeue(out int i, out _))
		{
			if (closed[i]) continue;
			closed[i] = true;
			if (goal != null && i == goal.index) break;
			Pathfinding.GraphNode a = ns[i];
			for (int d = 0; d < 8; d++)
			{
				int nx = a.x + DX[d], ny = a.y + DY[d];
				if (nx < 0 || ny < 0 || nx >= width || ny >= depth) continue;
				Pathfinding.GraphNode b = ns[ny * width + nx];
				if (!b.Walkable || closed[b.index]) continue;
				if (d >= 4 && (!ns[a.y * width + nx].Walkable || !ns[ny * width + a.x].Walkable)) continue;
				long c = g[i] + (d < 4 ? straight : diag) + b.Penalty + (b.Tag < tagPenalties.Length ? tagPenalties[b.Tag] : 0);
				if (c >= g[b.index]) continue;
				g[b.index] = c;
				parent[b.index] = i;
				open.Enqueue(b.index, (c + h(b), serial++));
			}
		}
		return parent;
	}

	// nodes from 'from' back to 'to' along parent links, or null when 'from' was not reached
	internal List<Pathfinding.GraphNode> Trace(int[] parent, Pathfinding.GraphNode from, Pathfinding.GraphNode to)
	{
		if (from == null || to == null) return null;
		List<Pathfinding.GraphNode> list = new List<Pathfinding.GraphNode> { from };
		for (int i = from.index; i != to.index; )
		{
			i = parent[i];
			if (i < 0 || list.Count > parent.Length) return null;
			list.Add(Nodes[i]);
		}
		return list;
	}
}
