/*
 * Shows one selected resource count or the achievement points in a tk2d text mesh, refreshed only
 * when the object is enabled.
 */
using UnityEngine;
using FallingSkies;

public class UpdateTextWithData : MonoBehaviour {
	public enum Data {
		PlayerFood,
		PlayerMetal,
		PlayerOre,
		AchievementPoints
	}

	public Data data;
	private tk2dTextMesh textMesh;

	void OnEnable() {
		PlayerData playerData = GameSystems.Instance.playerData;
		textMesh = GetComponent<tk2dTextMesh>();
		
		string textString = string.Empty;
		// Without player data the text is cleared, and this includes achievement points.
		if (playerData != null) {
			switch (data) {
			case Data.PlayerFood:
				// The "#,0" format groups thousands, so under an English culture 12345 shows as
				// "12,345" and zero shows as "0".
				textString = string.Format("{0:#,0}", GameSystems.Instance.playerData.food);
				break;
			case Data.PlayerMetal:
				textString = string.Format("{0:#,0}", GameSystems.Instance.playerData.metal);
				break;
			case Data.PlayerOre:
				textString = string.Format("{0:#,0}", GameSystems.Instance.playerData.ore);
				break;
			case Data.AchievementPoints:
				textString = string.Format("{0:#,0}", AchievementManager.Instance.achievementPoints);
				break;
			}
		}
		textMesh.text = textString;
		textMesh.Commit();
	}
}
