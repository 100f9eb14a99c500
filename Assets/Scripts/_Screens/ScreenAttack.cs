/*
 * Drives the attack menu: it shows the food cost of the next attack, campaign progress counts,
 * prestige, a multiplayer note and a countdown to the next season-4 campaign unlock, and it wires
 * four buttons. Enable shows the screen, subscribes the button handlers and fills the texts, while
 * Disable unsubscribes them and hides it, so the two calls must alternate. Pressing attack runs a
 * chain of checks. First it needs trained units, then it shows a prompt about losing the shield if
 * one is active, then it checks food. The food check either pays and starts the attack, or opens
 * an ore purchase confirmation whose callback checks ore before starting. The fields for required
 * food, shortfall and ore cost carry values from the food check to that callback.
 */
using UnityEngine;
using System;
using FallingSkies.Constants;

public class ScreenAttack : StructureScreen
{
	public static string screenName = "ScreenAttack";

	public GameObject btnExit;
	public GameObject btnAttack;
	public GameObject ButtonCampaign;
	public GameObject ButtonS4Campaign;
	public tk2dTextMesh attackCostText;
	public tk2dTextMesh textMultiplayerAttack;
	public tk2dTextMesh prestigeText;
	public tk2dTextMesh campaignProgressText;
	public tk2dTextMesh s4CampaignProgressText;
	public tk2dTextMesh s4CampaignDescriptionText;
	/// <summary>
	/// Seconds left until the next season-4 mission unlocks; at zero or less, Update runs no
	/// countdown.
	/// </summary>
	private double unlockTimer = 0;
	/// <summary>
	/// Index into campaignS4UnlockTimes of the next mission still locked; this class uses the value
	/// 9 to mean every mission has unlocked.
	/// </summary>
	private int nextLockedMissionIndex;
	/// <summary>
	/// Set by AttackVerification_Resource to the food cost, lowered to the player's food when they
	/// are short, and read back by GetNextOpponentWithOre.
	/// </summary>
	private int nextAttackResourceRequired;
	private int resourceShortfall;
	/// <summary>
	/// Ore price for the food shortfall, computed in AttackVerification_Resource and then checked
	/// and charged in GetNextOpponentWithOre.
	/// </summary>
	private int oreCost;

	void Update ()
	{
		// Counts down once per frame, refreshing the label each frame, only while a countdown is
		// set.
		if(unlockTimer > 0)
		{
			unlockTimer -= Time.deltaTime;
			UpdateTimerText();
			if(unlockTimer <= 0)
			{
				// When the current countdown ends, moves to the next mission and starts a new
				// countdown from that mission's absolute unlock time minus the current time.
				nextLockedMissionIndex++;
				
				if(nextLockedMissionIndex == 9)
				{
					s4CampaignDescriptionText.text = "All missions have been unlocked!";
					s4CampaignDescriptionText.Commit();
					unlockTimer = 0;
				}
				else
				{
					unlockTimer = GameSystems.Instance.gameData.campaignS4UnlockTimes[nextLockedMissionIndex] -
						GameSystems.Instance.GetCurrentTime();
				}
			}
		}
	}

	public void UpdateAttackCostText()
	{
		var instance = GameSystems.Instance;
		var gameData = instance.gameData;
		var playerData = instance.playerData;

		// The cost table is indexed by base camp level, so the price follows that level.
		var foodRequired = gameData.nextAttackTargetCosts[BuildingManager.Instance.GetBaseCampLevel()];
		var playerFood = playerData.food;

		// White when the player can afford the attack, red when their food is below the cost.
		if(playerFood >= foodRequired)
		{
			attackCostText.color = Color.white;
		}
		else
		{
			attackCostText.color = Color.red;
		}

		// The format adds group separators, so 12500 shows as 12,500, with the separator set by
		// the current culture.
		attackCostText.text = String.Format("{0:#,0}", foodRequired);
		attackCostText.Commit();
	}
	
	private void InitialiseElements ()
	{
		var instance = GameSystems.Instance;
		var gameData = instance.gameData;
		var playerData = instance.playerData;

		int campaignProgress = 0;

		// Each label is optional, and a missing one skips its block.
		if (attackCostText)
		{
			UpdateAttackCostText();
		}
		if(textMultiplayerAttack)
		{
			// Outside the preparation phase, the note inserts the localised name of the player's
			// conflict state, looked up by a key built from that state.
			if(GameSystems.Instance.isPreparationPhase)
			{
				textMultiplayerAttack.text = LocalisationManager.Instance.GetString("UI_MP_Attack_Note");
			}
			else
			{
				var stateString = LocalisationManager.Instance.GetString(string.Format("GC_State_{0}", GameSystems.Instance.playerData.conflictData.state));
				textMultiplayerAttack.text = string.Format(LocalisationManager.Instance.GetString("UI_MP_Attack_Note_GC"), stateString);
			}
			textMultiplayerAttack.Commit();
		}
		if(prestigeText)
		{
			prestigeText.text = playerData.prestige.ToString();
			prestigeText.Commit();
		}
		if(campaignProgressText)
		{
			PlayerData.CampaignData[] campaignData = playerData.aCampaignData;
			int count = campaignData.Length;
			
			// Counts only the unbroken run of completed missions from the start: complete flags
			// 1,1,0,1 give 2/4, because the loop stops at the first incomplete one.
			for(int i = 0; i < count; i++)
			{
				if(campaignData[i].complete == 0)
				{
					break;
				}
				
				campaignProgress++;
			}
			
			campaignProgressText.text = campaignProgress + "/" + count;
			campaignProgressText.Commit();
		}
		if(s4CampaignProgressText)
		{
			PlayerData.CampaignData[] campaignDataS4 = playerData.aCampaignDataS4;
			int count = campaignDataS4.Length;
			int campaignProgressS4 = 0;
			
			for(int i = 0; i < count; i++)
			{
				if(campaignDataS4[i].complete == 0)
				{
					break;
				}
				
				campaignProgressS4++;
			}
			
			s4CampaignProgressText.text = campaignProgressS4 + "/" + count;
			s4CampaignProgressText.Commit();
		}
		
		// Starts from the all-unlocked state, then searches for the first unlock time still in the
		// future and makes that mission the countdown target.
		unlockTimer = 0;
		nextLockedMissionIndex = 9;
		for(int i = 0; i < gameData.campaignS4UnlockTimes.Length; i++)
		{
			if(instance.GetCurrentTime() < gameData.campaignS4UnlockTimes[i])
			{
				unlockTimer = gameData.campaignS4UnlockTimes[i] - instance.GetCurrentTime();
				nextLockedMissionIndex = i;
				break;
			}
		}
		if(nextLockedMissionIndex == 9)
		{
			s4CampaignDescriptionText.text = "All missions have been unlocked!";
			s4CampaignDescriptionText.Commit();
		}
		else
		{
			UpdateTimerText();
		}
	}

	/// <summary>
	/// Splits unlockTimer seconds into days, hours, minutes and whole seconds by repeated division
	/// and fractional remainders, then writes the result to the season-4 description label.
	/// </summary>
	private void UpdateTimerText()
	{
		// If text asset isn't loaded, reject updatetimertext
		if(s4CampaignDescriptionText == null) return;


		double fractionR;
		double r = unlockTimer;
		// Example: 90061.5 seconds is 1.04 days, so days is 1 and 3661.5 seconds remain, which
		// then yields 1 hour, then 1 minute, leaving 1.5 seconds.
		r = r / 86400;
		fractionR = r - (int)r;
		r = r - fractionR;
		
		int days = (int) r;
		r = fractionR * 86400;

		r = r / 3600;
		fractionR = r - (int)r;
		r = r - fractionR;
		
		int hours = (int)r;
		r = fractionR * 3600;

		r = r / 60;
		fractionR = r - (int)r;
		r = r - fractionR;
		
		int mins = (int)r;
		r = fractionR * 60;

		// Scaling by ten and dividing back truncates to whole seconds: 1.5 becomes 15, and 15
		// divided by 10 then cast to int gives 1.
		r = r * 10;
		fractionR = r - (int)r;
		r = r - fractionR;
		int seconds = (int)(r/10);

		String timerString = string.Empty;

		// Zero days, hours or minutes are left out, but seconds always appear, so the example
		// reads "1d 1h 1m 1s ".
		if (days != 0) 
		{
			timerString += days + "d ";
		}
		if(hours != 0)
		{
			timerString += hours + "h ";
		}
		if(mins != 0)
		{
			timerString += mins + "m ";
		}

		timerString += seconds + "s ";

		s4CampaignDescriptionText.text = "Next mission unlocks in: \n" + timerString;
		s4CampaignDescriptionText.Commit();
	}

	private void FinaliseElements ()
	{
	
	}
	
	/// <summary>
	/// Clears any building being placed, then adds the handlers before the elements are filled in.
	/// </summary>
	public override void Enable ()
	{
		gameObject.SetActive(true);
		
		BuildingManager.Instance.DestroyNewBuilding();
		
		InitialiseEvents();
		InitialiseElements();
	}
	
	/// <summary>
	/// Undoes what Enable added, so the next Enable does not register each handler twice.
	/// </summary>
	public override void Disable ()
	{
		FinaliseEvents();
		FinaliseElements();
		gameObject.SetActive(false);
	}
	
	//EVENT HANDLERS
	private void InitialiseEvents ()
	{
		// Every button gets the press and release tint handlers. The attack button uses
		// OnClickUIItem, which passes the item, while the others use the parameterless OnClick.
		btnExit.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
		btnExit.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
		btnExit.GetComponent<tk2dUIItem>().OnClick += BtnExit_OnClick;

		btnAttack.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
		btnAttack.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
		btnAttack.GetComponent<tk2dUIItem>().OnClickUIItem += BtnAttack_OnClickUIItem;

		ButtonCampaign.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
		ButtonCampaign.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
		ButtonCampaign.GetComponent<tk2dUIItem>().OnClick += ButtonCampaign_OnClick;
		
		ButtonS4Campaign.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
		ButtonS4Campaign.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
		ButtonS4Campaign.GetComponent<tk2dUIItem>().OnClick += ButtonS4Campaign_OnClick;
	}
	
	private void FinaliseEvents ()
	{
		btnExit.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
		btnExit.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
		btnExit.GetComponent<tk2dUIItem>().OnClick -= BtnExit_OnClick;
		
		btnAttack.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
		btnAttack.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
		btnAttack.GetComponent<tk2dUIItem>().OnClickUIItem -= BtnAttack_OnClickUIItem;

		ButtonCampaign.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
		ButtonCampaign.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
		ButtonCampaign.GetComponent<tk2dUIItem>().OnClick -= ButtonCampaign_OnClick;
		
		ButtonS4Campaign.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
		ButtonS4Campaign.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
		ButtonS4Campaign.GetComponent<tk2dUIItem>().OnClick -= ButtonS4Campaign_OnClick;
	}
	
	/// <summary>
	/// Confirm callback passed to ScreenConfirmOre; it relies on the oreCost and
	/// nextAttackResourceRequired values that AttackVerification_Resource set just before.
	/// </summary>
	private void GetNextOpponentWithOre ()
	{
		// Pop the ore confirmation screen
		var structureController = StructureController.Instance;
		structureController.PopScreen();
		
		var instance = GameSystems.Instance;
		if(instance.playerData.ore >= this.oreCost)
		{
			// Deduct the specified ore amount
			instance.playerData.food -= this.nextAttackResourceRequired;
			instance.playerData.ore -= this.oreCost;
			
			// Update the HUD
			instance.uiHud.Refresh();
			
			// Transition to attack mode, skipping collection screen and deducting ore immediately
			instance.TransitionToAttackMode(0, false, this.oreCost, false);
		}
		else
		{
			// Push the 'not enough ore' warning
			structureController.PushScreen(ScreenConfirmEnterShop.screenName);
			// The pushed prompt is read back as the current screen in order to configure it, with
			// this screen passed as its parent.
			var screen = structureController.GetCurrentScreen();
			var confirmEnterShop = screen.GetComponent<ScreenConfirmEnterShop>();
			confirmEnterShop.InitialiseElements(
				LocalisationManager.Instance.GetString("ScreenConfirmEnterShop_NotEnoughOre_Title"), 
				LocalisationManager.Instance.GetString("ScreenConfirmEnterShop_NotEnoughOre_Body"), 
				LocalisationManager.Instance.GetString("ScreenConfirmEnterShop_NotEnoughOre_Button"),
				ScreenConfirmEnterShop.OnConfirmCallback_ScreenShopAlienOre, 
				gameObject,
				false);
		}
	}
	
	private void BtnAttack_OnClickUIItem (tk2dUIItem uiItem)
	{
		var gameSystems = GameSystems.Instance;
		var playerData = gameSystems.playerData;
		
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);

		// Attacking needs at least one unit; with none, an error message appears and none of the
		// checks run.
		if(BuildingManager.Instance.GetCurrentUnitCount() > 0)
		{
			// Check if the player has a shield
			int shieldTime = playerData.shieldTime - gameSystems.GetCurrentTime();
			if(shieldTime > 0)
			{
				// Player has shield, notify they will be removed and then proceed to next check
				AttackVerification_Shield();
			}
			else
			{
				// Else proceed to next check
				AttackVerification_Resource();
			}
		}
		else
		{
			StructureController.Instance.PushErrorMessage("You need to train some units from the barracks!", false);
		}
	}
	
	private void ButtonCampaign_OnClick ()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
		StructureController.Instance.PushFullScreen("ScreenSinglePlayerMap");
	}
	
	private void ButtonS4Campaign_OnClick ()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
		StructureController.Instance.PushFullScreen("ScreenSeason4Campaign");
	}
	
	private void AttackVerification_Shield ()
	{
		// Prompt the player that they will lose their shield.
		var structureController = StructureController.Instance;
		var localisationManager = LocalisationManager.Instance;
		
		structureController.PushScreen(ScreenPromptOkCancel.screenName);
		var prompt = structureController.GetCurrentScreen();
		var promptOkCancel = prompt.GetComponent<ScreenPromptOkCancel>();
		
		// Get the popup text
		string screenTitle = localisationManager.GetString("ScreenPromptOkCancel_ShieldActive_Title");
		string screenText = localisationManager.GetString("ScreenPromptOkCancel_ShieldActive_Text");
		
		promptOkCancel.InitialiseElements(screenTitle, screenText, AttackVerification_Shield_Finish);
		// Choosing OK runs AttackVerification_Shield_Finish, which pops this prompt and continues
		// to the food check.
		promptOkCancel.Parent = gameObject;
	}
	
	private void AttackVerification_Shield_Finish ()
	{
		// Proceed to next check
		StructureController.Instance.PopScreen();
		AttackVerification_Resource();
	}
	
	private void AttackVerification_Resource ()
	{
		var instance = GameSystems.Instance;
		var playerData = instance.playerData;

		// Check if the player has enough resource
		this.nextAttackResourceRequired = instance.gameData.nextAttackTargetCosts[BuildingManager.Instance.GetBaseCampLevel()];
		
		if(playerData.food >= this.nextAttackResourceRequired)
		{
			// With enough food the cost is spent at once, only the food gauge is refreshed, and
			// the attack starts with no ore charged.
			playerData.food -= this.nextAttackResourceRequired;
			instance.uiHud.UpdateGaugeFood(playerData);

			// Player has enough resource
			instance.TransitionToAttackMode(0, false, 0, false);
		}
		else
		{
			// Player does not have enough resource. Do the ore payment thing...
			LocalisationManager localisationManager = LocalisationManager.Instance;
			StructureController structureController = StructureController.Instance;
			
			float foodPerMinute = BuildingManager.Instance.GetTotalFoodPerMinute();
			// Example: a cost of 1000 with 600 food gives a shortfall of 400, and the required
			// amount drops to 600, the food the player has.
			this.resourceShortfall = this.nextAttackResourceRequired - playerData.food;
			this.nextAttackResourceRequired -= this.resourceShortfall;
			
			// Ore is priced by the minutes of production the shortfall represents: at 20 food per
			// minute, 400 food is 20 minutes, and at an orePerMinCost of 0.5 that rounds up to 10
			// ore.
			float foodMinutesMissing = this.resourceShortfall / foodPerMinute;
			this.oreCost = Mathf.CeilToInt(foodMinutesMissing * GameSystems.Instance.orePerMinCost);
			
			structureController.PushScreen(ScreenConfirmOre.screenName);
			var screenConfirmOre = structureController.GetCurrentScreen();
			var confirmOre = screenConfirmOre.GetComponent<ScreenConfirmOre>();
			
			// The resource name fills the title's placeholder as it is and the message's in lower
			// case, after the shortfall amount.
			string resource = "FOOD";
			string title = localisationManager.GetString("confirm_ore_purchase_resource_shortfall_title");
			string message = localisationManager.GetString("confirm_ore_purchase_resource_shortfall_text");
			confirmOre.InitialiseElements(
				string.Format(title, resource),
				string.Format(message, this.resourceShortfall, resource.ToLower()),
				this.oreCost,
				GetNextOpponentWithOre,
				gameObject);
		}
	}
	
	private void BtnExit_OnClick ()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
		// Exit pops every screen back to the HUD.
		StructureController.Instance.PopToHUD();
	}
	
	private void Item_OnDownUIItem (tk2dUIItem uiItem)
	{
		// Press and release toggle the highlight on whichever button raised the event.
		UIShader.Enable(uiItem.gameObject);
	}
	
	private void Item_OnUpUIItem (tk2dUIItem uiItem)
	{
		UIShader.Disable(uiItem.gameObject);
	}
}
