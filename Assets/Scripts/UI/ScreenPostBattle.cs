/*
 * Fills a post-battle results screen from the BattleManager singleton each time the screen is
 * enabled, and wires its return-home button. Outside replays, Enable first builds one troop panel
 * for each unit archetype whose placed count is nonzero. It then walks the anchor panel's children
 * by name to set damage, result text, rewards and ribbon sprites. In replays the result text and
 * reward signs are inverted and the troops heading is hidden. Disable removes the click handler
 * that Enable adds, so the two must stay paired or clicks fire more than once.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

[System.Serializable]
public class ScreenPostBattle : StructureScreen
{
	public GameObject btnReturnHome;
	public GameObject troopsExpendedPrefab;

	/// <summary>
	/// Indices into aUnitsPlaced whose count is nonzero; each index is also used as an archetype ID
	/// and cast to ActorManager.Archetype.
	/// </summary>
	List<int> archetypesExpended;

	void InitialiseElements()
	{
		BattleManager battleManager = BattleManager.Instance;
		bool bIsReplay = battleManager.bIsReplay;
		
		// All named elements below are looked up as direct children of the first
		// tk2dCameraAnchor's object, and new troop panels are parented there.
		tk2dCameraAnchor anchor = GetComponentInChildren<tk2dCameraAnchor>();
		GameObject displayPanel = anchor.gameObject;

		if(!bIsReplay)
		{
			// Instantiate post battle screens
			archetypesExpended = new List<int>();
			// For example, aUnitsPlaced = {0,3,0,2} yields archetypesExpended = {1,3}.
			for (int count=0; count<battleManager.aUnitsPlaced.Length; ++count)
			{
				if(battleManager.aUnitsPlaced[count] != 0)
				{
					archetypesExpended.Add(count);
				}
			}
		
			int noArchetypesExpended = archetypesExpended.Count;
			for (int index=0; index<noArchetypesExpended; ++index)
			{
				GameObject troopsPanel = Instantiate(troopsExpendedPrefab) as GameObject;
				troopsPanel.transform.parent = displayPanel.transform;
				// Copies the prefab's world position into local space so y and z survive; only x
				// is replaced on the next line.
				troopsPanel.transform.localPosition = troopsPanel.transform.position;
				
				const float displayPadding = 5.0f;
				const float displaySize = 178.0f;
				
				// Centres the row with a step of 183 units; for 3 panels x = -183, 0, 183, and a
				// single panel sits at 0.
				troopsPanel.transform.localPosition = new Vector3(-0.5f * (noArchetypesExpended - 1) * (displayPadding + displaySize) + index * (displayPadding + displaySize), troopsPanel.transform.localPosition.y, troopsPanel.transform.localPosition.z);

				int archetypeID = archetypesExpended[index];
				for (int child=0; child<troopsPanel.transform.childCount; ++child)
				{
					GameObject child_go = troopsPanel.transform.GetChild(child).gameObject;
					switch(child_go.name)
					{
					case "Text":
						{
							tk2dTextMesh displayText = child_go.GetComponent<tk2dTextMesh>();
							displayText.text = string.Format("{0}x", battleManager.aUnitsPlaced[archetypeID].ToString());
							displayText.Commit();
						}
						break;
					case "UnitSprite":
						{
							// Icon name is "UI_Icon_" plus "A" or "H" from the attacker's
							// allegiance, then the archetype enum name.
							string spriteName = string.Format("UI_Icon_{0}{1}", battleManager.attackerAllegiance == FallingSkies.Constants.Allegiance.Alien ? "A" : "H", ((ActorManager.Archetype)archetypeID).ToString());
							tk2dSprite unitSprite = child_go.GetComponent<tk2dSprite>();
							unitSprite.spriteId = unitSprite.GetSpriteIdByName(spriteName);
						}
						break;
					}
				}
			}
		
			
		}
		
		for (int child=0; child<displayPanel.transform.childCount; ++child)
		{
			GameObject child_go = displayPanel.transform.GetChild(child).gameObject;
			switch(child_go.name)
			{
			case "DamageAmount":
				{
					tk2dTextMesh damageAmount = child_go.GetComponent<tk2dTextMesh>();
					int enemiesDestroyedRatio = battleManager.GetDamagePercentage();
					damageAmount.text = string.Format("{0}%", enemiesDestroyedRatio);
					damageAmount.Commit();
				}
				break;
			case "ResultText":
				tk2dTextMesh resultText = child_go.GetComponent<tk2dTextMesh>();
				// In a replay the same isVictory value is shown as the opposite result.
				if(bIsReplay)
				{
					resultText.text = battleManager.isVictory > 0 ? "DEFEAT!" : "VICTORY!";
				}
				else
				{
					resultText.text = battleManager.isVictory > 0 ? "VICTORY!" : "DEFEAT!";
				}
				resultText.Commit();
				break;
			case "Food":
				{
				// Replays negate the amount; "#,0" adds group separators, e.g. 12345 gives
				// "12,345" in an en-US culture and a negative value gets a leading minus.
				string food = string.Format("{0:#,0}", bIsReplay ? -battleManager.foodTaken : battleManager.foodTaken);
				InitialiseRewardText(child_go, food);
				}
				break;
			case "Metal":
				{
				string metal = string.Format("{0:#,0}", bIsReplay ? -battleManager.metalTaken : battleManager.metalTaken);
				InitialiseRewardText(child_go, metal);
				}
				break;
			case "Prestige":
				// Prestige is hidden in the single-player campaign or tutorial, but its text is
				// still filled in.
				child_go.SetActive(!(battleManager.bIsSinglePlayerCampaign || battleManager.bIsTutorial));
				string prestige = string.Format("{0:#,0}", bIsReplay ? -battleManager.prestigeWon : battleManager.prestigeWon);
				InitialiseRewardText(child_go, prestige);
				break;
			case "RewardsText":
				tk2dTextMesh rewardsText = child_go.GetComponent<tk2dTextMesh>();
				rewardsText.text = "RESULTS";
				rewardsText.Commit();
				break;
			case "TroopsExpendedText":
				if(bIsReplay)
				{
					child_go.SetActive(false);
				}
				else
				{
					tk2dTextMesh troopsExpended = child_go.GetComponent<tk2dTextMesh>();
					troopsExpended.text = "UNITS EXPENDED";
					troopsExpended.Commit();
					child_go.SetActive(true);
				}
				break;
			case "Star1":
				{
					tk2dSprite rating = child_go.GetComponent<tk2dSprite>();
					// isVictory acts as a star count: ribbon N uses the first sprite when
					// isVictory > N-1, so isVictory 2 marks Star1 and Star2 but not Star3.
					string spriteName = battleManager.isVictory > 0 ? "UI_AchiveRibbon_01" : "UI_AchiveRibbon_02";
				rating.SetSprite(spriteName);
				}
				break;
			case "Star2":
				{
					tk2dSprite rating = child_go.GetComponent<tk2dSprite>();
					string spriteName = battleManager.isVictory > 1 ? "UI_AchiveRibbon_01" : "UI_AchiveRibbon_02";
				rating.SetSprite(spriteName);
				}
				break;
			case "Star3":
				{
					tk2dSprite rating = child_go.GetComponent<tk2dSprite>();
					string spriteName = battleManager.isVictory > 2 ? "UI_AchiveRibbon_01" : "UI_AchiveRibbon_02";
					rating.SetSprite(spriteName);
				}
				break;
			}
		}
	}

	/// <summary>
	/// Sets the text of every direct child named "Text"; grandchildren are not searched.
	/// </summary>
	void InitialiseRewardText(GameObject parent, string text)
	{
		for (int child=0; child<parent.transform.childCount; ++child)
		{
			GameObject child_go = parent.transform.GetChild(child).gameObject;
			if(child_go.name == "Text")
			{
				tk2dTextMesh textMesh = child_go.GetComponent<tk2dTextMesh>();
				textMesh.text = text;
				textMesh.Commit();
			}
		}
	}

	override public void Enable ()
	{
		InitialiseElements();
		// Elements are filled before the button handler is attached.
		InitialiseEvents();
	}
	
	override public void Disable ()
	{
		FinaliseEvents();
	}

	void InitialiseEvents ()
	{
		btnReturnHome.GetComponent<tk2dUIItem>().OnClick += BtnReturnHome_OnClick;
	}
	
	void FinaliseEvents ()
	{
		btnReturnHome.GetComponent<tk2dUIItem>().OnClick -= BtnReturnHome_OnClick;
	}
	
	void BtnReturnHome_OnClick ()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click);
		
		// The screen is popped before the battle manager is asked to return to base.
		StructureController.Instance.PopFullScreen();

        BattleManager.Instance.RequestReturnToBase();
    }
}
