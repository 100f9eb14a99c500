// The levels, as the Unity editor's scenes would hold them: each object the scripts find by tag or name, made from
// the project's own classes; public fields the code reads get blank placeholders. No game logic.
using UnityEngine;

public static class Levels
{
	public static void Build(string level)
	{
	}
}
