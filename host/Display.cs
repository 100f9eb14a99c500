// What the player would see, as text: the screen stack, the top screen's active texts and tappable items,
// the player's resources and the game state. Also finds a tappable item by path or name for `tap`.
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

public static class Display
{
	static GameObject TopScreen() => StructureController.Instance != null ? StructureController.Instance.GetCurrentScreen() : null;

	public static string TopScreenName()
	{
		GameObject top = TopScreen();
		return top != null ? top.name : null;
	}

	/// <summary>The screen point of a grid cell's middle.</summary>
	public static Vector3 ScreenOf(int gx, int gy)
	{
		GridManager grid = GridManager.Instance;
		return Camera.main.WorldToScreenPoint(grid.CartesianToIsometric(grid.GridCoordToCartesian(gx, gy)));
	}

	public static string PathOf(Transform t)
	{
		return t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;
	}

	/// <summary>The active tk2dUIItem whose path ends with the given path (top screen first, then the whole scene).</summary>
	public static tk2dUIItem FindItem(string path)
	{
		var items = Object.FindObjectsOfType(typeof(tk2dUIItem)).Cast<tk2dUIItem>()
			.Where(i => i.gameObject.activeInHierarchy && (PathOf(i.transform) == path || PathOf(i.transform).EndsWith("/" + path)));
		GameObject top = TopScreen();
		return items.OrderBy(i => top != null && PathOf(i.transform).StartsWith(PathOf(top.transform) + "/") ? 0 : 1).FirstOrDefault();
	}

	/// <summary>Where to touch a building: the screen point of its middle cell.</summary>
	public static Vector3 TouchPoint(Building b)
	{
		GridManager.GridRect r = b.GetBuildingGridRect();
		return ScreenOf(r.gx + r.gw / 2, r.gy + r.gh / 2);
	}

	public static void Show(TextWriter output)
	{
		var controller = StructureController.Instance;
		if (controller != null)
		{
			var stack = ((Stack)typeof(StructureController).GetField("activeScreens", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(controller))
				.Cast<int>().Select(i => controller.screens[i]).ToList();
			output.WriteLine("screens: " + string.Join(" < ", stack.Select(s => s.name)));
			if (controller.errorMessageAnchor != null)
			{
				foreach (tk2dTextMesh message in controller.errorMessageAnchor.GetComponentsInChildren<tk2dTextMesh>()) output.WriteLine("  message: " + message.text);
			}
			foreach (GameObject overlay in controller.screens.Where(g => g.activeInHierarchy && !stack.Contains(g)))
			{
				// shown without being pushed (the tutorial HUD)
				foreach (tk2dTextMesh text in overlay.GetComponentsInChildren<tk2dTextMesh>())
				{
					if (!string.IsNullOrEmpty(text.text)) output.WriteLine("  " + overlay.name + " text " + text.name + ": " + text.text.Replace("\n", " "));
				}
			}
			GameObject top = controller.GetCurrentScreen();
			if (top != null)
			{
				foreach (tk2dTextMesh text in top.GetComponentsInChildren<tk2dTextMesh>())
				{
					if (!string.IsNullOrEmpty(text.text)) output.WriteLine("  text " + text.name + ": " + text.text.Replace("\n", " "));
				}
				foreach (tk2dUIItem item in top.GetComponentsInChildren<tk2dUIItem>())
				{
					output.WriteLine("  item " + PathOf(item.transform));
				}
			}
		}
		if (BuildingManager.Instance != null && Camera.main != null)
		{
			var buildings = new System.Collections.Generic.List<Building>();
			BuildingManager.Instance.GetPlayerBuildings(buildings);
			foreach (Building b in buildings)
			{
				Vector3 screen = TouchPoint(b);
				output.WriteLine("  building " + b.type + " level " + (b.Level + 1) + (b.isUpgrading ? " (building)" : "") + " at " + Mathf.RoundToInt(screen.x) + " " + Mathf.RoundToInt(screen.y));
			}
			// a new building being placed (not yet in the list) and its overlay; greyed confirm = it does not fit there
			if (Object.FindObjectOfType(typeof(UIBuildingCreate)) is UIBuildingCreate create && create.selectedBuilding)
			{
				Vector3 screen = Camera.main.WorldToScreenPoint(create.selectedBuilding.transform.position);
				output.WriteLine("  placing " + create.selectedBuilding.type + " at " + Mathf.RoundToInt(screen.x) + " " + Mathf.RoundToInt(screen.y)
					+ (UIShader.IsActiveShader(create.btnConfirm, "Torus/Monochrome") ? " (does not fit)" : ""));
				foreach (tk2dUIItem item in create.GetComponentsInChildren<tk2dUIItem>()) output.WriteLine("  item " + PathOf(item.transform));
			}
		}
		GameSystems game = Object.FindObjectOfType(typeof(GameSystems)) as GameSystems;
		if (game != null)
		{
			output.WriteLine("state: " + game.eState + (game.playerData != null ? "  food " + game.playerData.food + "  metal " + game.playerData.metal + "  ore " + game.playerData.ore : ""));
		}
		if (NotificationManager.Instance != null)   // what the device holds, as its notification list would show it
			foreach (NotificationManager.LocalNotification n in NotificationManager.Instance.Scheduled) output.WriteLine("  notification " + n.fireDate.ToString("yyyy-MM-dd HH:mm:ss") + ": " + n.text);
	}
}
