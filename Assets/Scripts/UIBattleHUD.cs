/*
 * Runs the in-battle heads-up display. It scales the HUD to the screen height, binds the unit
 * deploy buttons, and shows the player's resource gauges, the target's available loot, the timer
 * and the damage, switching between battle and replay layouts. Callers push values in through the
 * Set methods, and most of these cache the last value shown so text is only rewritten when it
 * changes. Deploy buttons fill in the order SetUnits first sees each archetype, so the units list
 * and unitButtons share indices, and a tap sends that slot's archetype to BattleManager. Buying
 * the next target with ore is split across a click handler and a confirmation callback that share
 * the pending amounts in fields. When the battle ends, results, achievements, goals and analytics
 * are reported, and the post-battle screen is pushed after a delay.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using FallingSkies.Constants;
using Hashtable = System.Collections.Hashtable;

using BuildingType = BuildingManager.BuildingType;

public class UIBattleHUD : StructureScreen 
{
	public GameObject[]	unitButtons;
	public GameObject[] victoryStars;
	public GameObject goVictoryStarGroup;
	public GameObject goBattleTimer;
	public GameObject goEndBattleButton;
	public GameObject goNextTargetButton;
	public GameObject goAttackButton;
	
	public GameObject gaugeMetal;
	public GameObject gaugeFood;
	public GameObject gaugeOre;

	public GameObject instructions;

	public tk2dTextMesh targetNameText;
	public tk2dTextMesh damagePercentageText;
	public tk2dTextMesh nextTargetCostText;

	public GameObject availableLootBattle;
	public tk2dTextMesh availableLootBattleFoodText;
	public tk2dTextMesh availableLootBattleMetalText;

	public GameObject lootGainedReplay;
	public tk2dTextMesh lootGainedReplayFoodText;
	public tk2dTextMesh lootGainedReplayMetalText;

	public GameObject availableLootReplay;
	public tk2dTextMesh availableLootReplayFoodText;
	public tk2dTextMesh availableLootReplayMetalText;

	/// <summary>
	/// Cached parts of one deploy button, found by child name in InitialiseUnits; slot i belongs to
	/// unitButtons[i].
	/// </summary>
	private struct UnitDeployBtn
	{
		public tk2dSprite buttonSprite;
		public tk2dSprite unitSprite;
		public tk2dTextMesh unitCountText;
		public UIUnitLevelStars unitLevel;
	}
	/// <summary>
	/// Eight slots, indexed in step with unitButtons and with the units list.
	/// </summary>
	private UnitDeployBtn [] aDepButtons = new UnitDeployBtn[8];

	/// <summary>
	/// One entry per distinct archetype passed to SetUnits; its position in the list is the button
	/// slot it occupies.
	/// </summary>
	private struct Units
	{
		public int	archetype;
		public int	count;
		public int	level;
	}

	private List<Units>	units;

	private tk2dTextMesh	battleTimerText;
	private tk2dUIProgressBar gaugeMetalProgressBar;
	private tk2dUIProgressBar gaugeFoodProgressBar;

	private tk2dTextMesh gaugeMetalText;
	private tk2dTextMesh gaugeFoodText;
	private tk2dTextMesh gaugeOreText;

	/// <summary>
	/// Slot index of the highlighted deploy button, or -1 when none is highlighted; Disable resets
	/// it.
	/// </summary>
	private int	currentHighlightedUnit = -1;

	/// <summary>
	/// Starts at 0, so a first SetDamagePercentage(0) leaves the label as authored.
	/// </summary>
	private int damagePercentage;
	/// <summary>
	/// These three are set by ButtonClickNextTarget and read later by PurchaseNextTargetWithOre,
	/// carrying a pending ore purchase between the click and the confirmation.
	/// </summary>
	private int nextTargetResourceRequired;
	private int resourceShortfall;
	private int oreCost;

	/// <summary>
	/// Starting at -1 makes the first real value differ from the cache, so it is always drawn.
	/// </summary>
	private int playerFoodLast		= -1;
	private int playerMetalLast		= -1;
	private int targetFoodLast		= -1;
	private int targetMetalLast		= -1;
	private int battleTimerLast		= -1;

	void Awake()
	{
		//Scale the HUD based on the resolution.
		GameObject objCamera = GameObject.FindWithTag("tk2dCameraUI");
		tk2dCamera tk2dCameraUI = objCamera.GetComponent<tk2dCamera>();
		// The scale is (1536 / target height) raised to 0.2, which damps the change: a 768-high
		// target gives 2^0.2, about 1.149, and a 1536-high target gives exactly 1.
		float multiplierH = Mathf.Pow((1536.0f / tk2dCameraUI.TargetResolution.y), .2f);

		// Only direct children are scaled, and their x and y scale are overwritten rather than
		// multiplied; z is set to 1.
		for(int iChild = 0; iChild < this.gameObject.transform.childCount; iChild++)
		{
			Transform childTransform = this.gameObject.transform.GetChild(iChild);
			childTransform.localScale = new Vector3(multiplierH,multiplierH, 1.0f);
		}
	}

	// Use this for initialization
	void Start () 
	{
		battleTimerText		= goBattleTimer.GetComponentsInChildren<tk2dTextMesh>()[0];
		units				= new List<Units>();

		// Passing true includes inactive children, so gauge parts that start hidden are still
		// found; index 0 takes the first match.
		gaugeMetalProgressBar	= gaugeMetal.GetComponentsInChildren<tk2dUIProgressBar>(true)[0];
		gaugeFoodProgressBar	= gaugeFood.GetComponentsInChildren<tk2dUIProgressBar>(true)[0];

		gaugeMetalText		= gaugeMetal.GetComponentsInChildren<tk2dTextMesh>(true)[0];
		gaugeFoodText		= gaugeFood.GetComponentsInChildren<tk2dTextMesh>(true)[0];
		gaugeOreText		= gaugeOre.GetComponentsInChildren<tk2dTextMesh>(true)[0];

		
		// Handlers added here are removed in OnDestroy through FinaliseEvents, so both lists must
		// name the same handlers.
		InitialiseEvents();

		if(BattleManager.Instance.bIsTutorial)
		{
			goEndBattleButton.SetActive(false);
			goNextTargetButton.SetActive(false);
			goAttackButton.SetActive(false);
		}

		if(BattleManager.Instance.bIsSinglePlayerCampaign)
		{
			//If we are in single player, we don't want to be able to select the next target...
			goNextTargetButton.SetActive(false);
		}

		SetOrePlayer(BattleManager.Instance.playerOre);
		// The "#,0" format drops decimals and groups thousands with the current culture's
		// separator.
		nextTargetCostText.text = string.Format("{0:#,0}",BattleManager.Instance.playerNextTargetCost);
		
		// Red means food alone cannot cover the cost; an equal amount stays white, matching the >=
		// test in ButtonClickNextTarget.
		if(BattleManager.Instance.playerNextTargetCost > BattleManager.Instance.playerFood)
		{
			nextTargetCostText.color = Color.red;
		}
		else
		{
			nextTargetCostText.color = Color.white;
		}

		// A tk2dTextMesh shows text and colour changes only after Commit.
		nextTargetCostText.Commit();

		//Stop sentence casing on some of the buttons...
		BattleManager thisBattle	= BattleManager.Instance;
		// The end button's label is chosen once, from the replay flag as it stands at start-up.
		if(thisBattle != null && thisBattle.bIsReplay)
		{
			//CHANGE TEXT ON BUTTON!!
			tk2dTextMesh tMesh		= goEndBattleButton.GetComponentsInChildren<tk2dTextMesh>(true)[0];
			tMesh.text				= LocalisationManager.Instance.GetString("UI_EndReplay").ToUpper();
			tMesh.Commit();
		}
		else
		{
			tk2dTextMesh tMesh		= goEndBattleButton.GetComponentsInChildren<tk2dTextMesh>(true)[0];
			tMesh.text				= LocalisationManager.Instance.GetString("UI_EndBattle").ToUpper();
			tMesh.Commit();
		}

	}

	/// <summary>
	/// Shows only the replay layout: it hides unit buttons, instructions, the next-target button,
	/// player gauges and the battle loot panel, and shows the two replay loot panels.
	/// SetBattleElements does the reverse.
	/// </summary>
	public void SetReplayElements()
	{
		//Disable non replay elements...
		
		for(int i = 0; i < unitButtons.Length; i++)
		{
			unitButtons[i].SetActive(false);
		}
		
		instructions.SetActive(false);
		goNextTargetButton.SetActive(false);
		
		gaugeFood.SetActive(false);
		gaugeMetal.SetActive(false);
		gaugeOre.SetActive(false);
		
		availableLootBattle.SetActive(false);
		
		//Enable replay element...
		lootGainedReplay.SetActive(true);
		availableLootReplay.SetActive(true);
	}

	public void SetBattleElements()
	{
		//Enable battle element...
		
		for(int i = 0; i < unitButtons.Length; i++)
		{
			unitButtons[i].SetActive(true);
		}
		
		instructions.SetActive(true);
		goNextTargetButton.SetActive(true);
		
		gaugeFood.SetActive(true);
		gaugeMetal.SetActive(true);
		gaugeOre.SetActive(true);
		
		availableLootBattle.SetActive(true);
		
		//Disable replay element...
		lootGainedReplay.SetActive(false);
		availableLootReplay.SetActive(false);
	}

	/// <summary>
	/// Rebinds the deploy-button parts on each enable; Disable empties the units list, so SetUnits
	/// then fills slots from 0 again.
	/// </summary>
	public override void Enable()
	{
		this.InitialiseUnits();
	}

	public override void Disable()
	{
		currentHighlightedUnit = -1;
		units.Clear();
		units.TrimExcess();
	}

	/// <summary>
	/// count is 1-based and must be between 1 and the number of stars: count 1 marks
	/// victoryStars[0].
	/// </summary>
	public void UpdateStarCount(int count)
	{
		tk2dSprite starSprite = victoryStars[count-1].GetComponent<tk2dSprite>();
		
		starSprite.SetSprite("UI_AchiveRibbon_01");
			
		tk2dUIItem   uiItem = victoryStars[count-1].GetComponent<tk2dUIItem>();
		if (uiItem)
		{
			// A synthetic press and release runs the star item's own press and release handling as
			// though it had been tapped.
			uiItem.Press( new tk2dUITouch(new Touch()) );
			uiItem.Release();
		}
	}
		 
	void Unit_OnClickUIItem(tk2dUIItem uiItem)
	{
		//Activate highlighting...
		this.ActivateUnitHighlight(uiItem.gameObject);
		
		//Play audio...
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
	}

	/// <summary>
	/// Puts the old slot back to the base sprite, brightens the chosen one and sets BattleManager's
	/// deployment archetype from units[i]. The slot must already have a units entry; an object not
	/// in unitButtons changes nothing.
	/// </summary>
	private void ActivateUnitHighlight(GameObject unitObject)
	{
		for(int i = 0; i < unitButtons.Length; i++)
		{
			if(unitButtons[i] == unitObject)
			{
				// Reselecting the slot that is already highlighted skips the reset, so it stays
				// bright.
				if(currentHighlightedUnit != -1 && currentHighlightedUnit != i)
				{
					//DESATURATE THE PREVIOUSLY HIGHLIGHTED OBJECT...
					tk2dSprite unitSprite = unitButtons[currentHighlightedUnit].GetComponent<tk2dSprite>();
					unitSprite.SetSprite("UI_IconBase_05");
				}
				tk2dSprite unitSprite1 = unitButtons[i].GetComponent<tk2dSprite>();
				unitSprite1.SetSprite("UI_IconBase_07");
				//NEW OBJECT IS HIGHLIGHTED, BRIGHTEN OBJECT
				
				currentHighlightedUnit = i;

				BattleManager.Instance.SetDeploymentUnitArchetype( (ActorManager.Archetype)units[i].archetype );
				
				break;
			}
		}
	}
	
	/// <summary>
	/// Children are matched by exact name and any others are ignored; a button missing one of these
	/// names leaves that field null in its slot.
	/// </summary>
	private void InitialiseUnits()
	{
		for(int i = 0; i < unitButtons.Length; i++)
		{
			GameObject unitButton = unitButtons[i];
			tk2dSprite unitSprite = unitButton.GetComponent<tk2dSprite>();
			aDepButtons[i].buttonSprite = unitSprite;
			for(int j = 0; j < unitButtons[i].transform.childCount; j++)
			{
				GameObject childObject =  unitButtons[i].transform.GetChild(j).gameObject;
		
				switch(childObject.name)
				{
				case "Image":
				{
					tk2dSprite image = childObject.GetComponent<tk2dSprite>();
					aDepButtons[i].unitSprite = image;
					break;
				}
				case "UIUnitLevelStars":
				{
					UIUnitLevelStars level = childObject.GetComponent<UIUnitLevelStars>();
					aDepButtons[i].unitLevel = level;
					break;
				}
				case "UnitCountText":
				{
					tk2dTextMesh text = childObject.GetComponent<tk2dTextMesh>();
					aDepButtons[i].unitCountText = text;
					break;
				}
				default: break;
				}
			}
		}
	}
	
	private void OnDestroy()
	{
		this.FinaliseEvents();
	}

	private void InitialiseEvents()
	{
		goEndBattleButton.GetComponent<tk2dUIItem>().OnDownUIItem	+= this.Brighten_OnDownUIItem;
		goEndBattleButton.GetComponent<tk2dUIItem>().OnUpUIItem		+= this.Brighten_OnUpUIItem;
		goEndBattleButton.GetComponent<tk2dUIItem>().OnClick		+= this.ButtonClickEndGame;
		
		goNextTargetButton.GetComponent<tk2dUIItem>().OnDownUIItem	+= this.Brighten_OnDownUIItem;
		goNextTargetButton.GetComponent<tk2dUIItem>().OnUpUIItem	+= this.Brighten_OnUpUIItem;
		goNextTargetButton.GetComponent<tk2dUIItem>().OnClick		+= this.ButtonClickNextTarget;
		
	}

	private void FinaliseEvents()
	{
		goEndBattleButton.GetComponent<tk2dUIItem>().OnDownUIItem	-= this.Brighten_OnDownUIItem;
		goEndBattleButton.GetComponent<tk2dUIItem>().OnUpUIItem		-= this.Brighten_OnUpUIItem;
		goEndBattleButton.GetComponent<tk2dUIItem>().OnClick		-= this.ButtonClickEndGame;
		
		goNextTargetButton.GetComponent<tk2dUIItem>().OnDownUIItem	-= this.Brighten_OnDownUIItem;
		goNextTargetButton.GetComponent<tk2dUIItem>().OnUpUIItem	-= this.Brighten_OnUpUIItem;
		goNextTargetButton.GetComponent<tk2dUIItem>().OnClick		-= this.ButtonClickNextTarget;
	}

	private void Brighten_OnDownUIItem(tk2dUIItem uiItem)
	{
		UIShader.Enable(uiItem.gameObject);
	}
	
	private void Brighten_OnUpUIItem(tk2dUIItem uiItem)
	{
		UIShader.Disable(uiItem.gameObject);
	}
	
	private void ButtonClickEndGame()
	{
		BattleManager.Instance.RequestReturnToBase();
		
		//Play audio...
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);

		int battleLength;

		// Both results use integer division by 1000, which truncates. When scouting, the negation
		// gives (battleTimer - battleAutoStartTime) / 1000, so 50000 and 30000 give 20. Otherwise
		// battleTime 180000 and battleTimer 45500 give 134.
		if( BattleManager.Instance.IsScouting() ) {
			battleLength = -(BattleManager.Instance.battleAutoStartTime - BattleManager.Instance.battleTimer) / 1000;
		}else{
			battleLength = (BattleManager.Instance.battleTime - BattleManager.Instance.battleTimer) / 1000;
		}
		
		// The user id string fills three of this event's fields; the battle-complete event puts
		// the target's user id in the third.
		BusinessAnalyticsManager.Instance.SendCustomUserEvent ("endbattle", 
		                                                       GameSystems.Instance.GetUserIdString(),
		                                                       BattleManager.Instance.battleId.ToString(),
		                                                       GameSystems.Instance.GetUserIdString(),
		                                                       GameSystems.Instance.GetUserIdString(),
		                                                       battleLength);

	}

	/// <summary>
	/// Pays from food when there is enough. Otherwise it prices the missing food in ore and opens
	/// the ore confirmation screen, with PurchaseNextTargetWithOre as its accept callback.
	/// </summary>
	private void ButtonClickNextTarget()
	{
		//Play audio...
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);

		BattleManager battleManager			= BattleManager.Instance;

		int foodRemaining = battleManager.playerFood;
		nextTargetResourceRequired = BattleManager.Instance.playerNextTargetCost;
		
		//We have enough food..
		if(battleManager.playerFood >= nextTargetResourceRequired)
		{
			// Food is taken locally and the gauge redrawn before the request; 0 is passed as the
			// ore spent.
			battleManager.playerFood -= nextTargetResourceRequired;

			SetFoodPlayer(battleManager.playerFood, battleManager.playerFoodCapacity);
			
			BattleManager.Instance.RequestNextTarget(0);
		}
		//We do not have enough food, check for ore...
		else
		{
			StructureController structController = StructureController.Instance;

			//Save all these to be deducted if we purchase...
			resourceShortfall = nextTargetResourceRequired - foodRemaining;
			// From here this holds all remaining food, which an accepted purchase takes in full.
			nextTargetResourceRequired = foodRemaining;//Steal what we can, all our food...


			float timeMinuteEarn = BattleManager.Instance.playerTotalFoodPerMinute;

			float timeEarningTheFood = resourceShortfall / timeMinuteEarn;

			// The shortfall is converted to minutes of food income, then to ore and rounded up. A
			// shortfall of 600 at 250 food per minute is 2.4 minutes; at 2 ore per minute that is
			// 4.8, which becomes 5.
			oreCost = Mathf.CeilToInt(timeEarningTheFood * GameSystems.Instance.orePerMinCost);

			LocalisationManager localisationManager = LocalisationManager.Instance;

			// The screen is pushed first so that GetCurrentScreen returns it.
			structController.PushScreen(ScreenConfirmOre.screenName);
			GameObject currentScreen = structController.GetCurrentScreen();
			ScreenConfirmOre screenConfirmOre = currentScreen.GetComponent<ScreenConfirmOre>();
			
			
			string resourceText	= "FOOD";
			string titleTemplate = localisationManager.GetString("confirm_ore_purchase_resource_shortfall_title");
			string messageTemplate = localisationManager.GetString("confirm_ore_purchase_resource_shortfall_text");
			
			//Create title and message..
			string title = string.Format(titleTemplate, resourceText );
			// The title template receives "FOOD" and the message receives the shortfall and
			// "food".
			string message = string.Format(messageTemplate, resourceShortfall, resourceText.ToLower());
			
			// Setup the screen elements
			screenConfirmOre.InitialiseElements(title, message, oreCost, PurchaseNextTargetWithOre);
		}
	}

	private void PurchaseNextTargetWithOre()
	{
		// Runs when the ore screen is accepted and checks ore again at that moment. If ore falls
		// short, nothing is spent: the stack pops back to the HUD and the shop prompt is pushed.
		StructureController structController = StructureController.Instance;


		
		//We want to deduct all the food once the ore covers the rest..
		BattleManager battleManager = BattleManager.Instance;


		//We now have enough ore
		if(battleManager.playerOre >= oreCost)
		{
			//Remove the screen..
			structController.PopScreen();

			// Takes the food saved at click time, which is all the food held then, and then the
			// ore. It redraws both displays and passes the ore spent to RequestNextTarget.
			battleManager.playerFood -= nextTargetResourceRequired;
			SetFoodPlayer(battleManager.playerFood, battleManager.playerFoodCapacity);

			//Take the ore required off our total ore...
			battleManager.playerOre -= oreCost;

			//Set Ore amount...
			SetOrePlayer(battleManager.playerOre);

			//Request new target, just pass the new ore amount...
			BattleManager.Instance.RequestNextTarget(oreCost);
		}
		//Not enough ore...
		else
		{
			//Pop back to the start...
			structController.PopToHUD();
			//Push because there is a cameo issue with the screen slide...
			structController.PushScreen(ScreenConfirmEnterShop.screenName);
		}
	}

	/// <summary>
	/// GetComponent on a text mesh returns the text mesh on the same object, so each label is
	/// written directly; null labels are skipped.
	/// </summary>
	public void SetLootGained(int food, int metal)
	{
		if(lootGainedReplayFoodText != null)
		{
			tk2dTextMesh foodText = lootGainedReplayFoodText.GetComponent<tk2dTextMesh>();
			foodText.text = string.Format("{0:#,0}", food );
			foodText.Commit();
		}

		if(lootGainedReplayMetalText != null)
		{
			tk2dTextMesh metalText = lootGainedReplayMetalText.GetComponent<tk2dTextMesh>();
			metalText.text = string.Format("{0:#,0}", metal );
			metalText.Commit();
		}
	}

	/// <summary>
	/// Once the battle starts, the next target can no longer be bought.
	/// </summary>
	public void OnBattleBegin()
	{
		if(goNextTargetButton != null)
		{
			goNextTargetButton.SetActive(false);
		}
	}

	/// <summary>
	/// Schedules the post-battle screen. Unless this is a replay, it reports the battle to the
	/// server, updates achievements, goals and music, and sends analytics; finally it hides the end
	/// button outside the tutorial.
	/// </summary>
	public void OnBattleComplete()
	{
		BattleManager battleManager = BattleManager.Instance;

		// Scheduled before every check, so the post-battle screen still appears 3 seconds later on
		// the early-return path below.
		base.Invoke("PushScreenPostBattle", 3.0f);

		//If this wasn't a replay, calculate some achievements and goals...
		if(!battleManager.bIsReplay)
		{
			int nUnits = 0;
		    // Stops at the first nonzero entry, so running to the end means no unit was placed.
		    for(nUnits = 0; nUnits < battleManager.aUnitsPlaced.Length; nUnits++)
			{
				if(battleManager.aUnitsPlaced[nUnits] != 0)
					break;
			}

			if(nUnits == battleManager.aUnitsPlaced.Length )
			{
				// User cancelled on first unit
				BattleManager.Instance.RequestReturnToBase();
				// This return also skips all reporting and leaves the end button showing.
				return;
			}
	
		   string buildingList = string.Empty;

		   GameObject playerBuilding;
			for(int buildingIndex = 0; buildingIndex < BuildingManager.Instance.GetPlayerBuildingCount(); buildingIndex++)
			{
				playerBuilding = BuildingManager.Instance.GetPlayerBuilding(buildingIndex);

				if(playerBuilding == null)
					continue;

				Building buildingComponent = playerBuilding.GetComponent<Building>();
				// Each building adds a "type,cell,health," triple with a trailing comma, so two
				// buildings give a string like "3,42,0,7,10,250,".
				buildingList+= (int)buildingComponent.type + "," + buildingComponent.gridCellIndex + "," + buildingComponent.HealthCurr + ",";
				

				// Only destroyed towers of the four listed types count toward ACH_ATTACK2.
				if(buildingComponent.type == BuildingType.Tower_Heavy ||
				   buildingComponent.type == BuildingType.Tower_Long ||
				   buildingComponent.type == BuildingType.Tower_Spread || 
				   buildingComponent.type == BuildingType.Tower_Straight)
				{

					if(buildingComponent.IsDead)
					   AchievementManager.Instance.IncrementAchievement("ACH_ATTACK2", 1);
				}

				// Both goals are incremented for every non-null player building, destroyed or not,
				// keyed by its type.
				GoalManager.Instance.IncrementGoalType("GOALD_ATTACK2", 1, (int)buildingComponent.type );
				GoalManager.Instance.IncrementGoalType("GOALW_ATTACK2", 1, (int)buildingComponent.type );
					  
				if(buildingComponent.type == BuildingType.BuildingCentral)
				{
						
				   if(buildingComponent.IsDead)
				   {
						//Castle Assault...
						AchievementManager.Instance.IncrementAchievement("ACH_ATTACK3", 1);
				   }
				}
			}

			int numDeaths		  = 0;
			int	numHealerDeaths	  = 0;

			// numDeaths counts every dead actor and numHealerDeaths the Healers among them; both
			// are sent with the battle results.
			for(int actorIdx=0; actorIdx < ActorManager.Instance.actorInstanceList.Count; actorIdx++)
			{
				if(ActorManager.Instance.actorInstanceList[actorIdx].actorDead)
				{
					numDeaths++;
					Actor actorComponent = ActorManager.Instance.actorInstanceList[actorIdx];
					if(actorComponent.archetype == ActorManager.Archetype.Healer  )
					{
						numHealerDeaths++;
					}

				}
			}


			AchievementManager.Instance.IncrementAchievementMax("ACH_UNITS5", ActorManager.Instance.actorInstanceList.Count);

 			Web web					= new Web();

			// Campaign and tutorial battles report zero prestige to the server.
			int prestigeWon = battleManager.bIsSinglePlayerCampaign || battleManager.bIsTutorial ? 0 : battleManager.prestigeWon;

			Singleton<GameSystems>.Instance.StartCoroutine(web.AttackPostBattle(battleManager.battleId, battleManager.metalTaken, battleManager.foodTaken, battleManager.isVictory, prestigeWon, battleManager.duration, buildingList, numDeaths, numHealerDeaths));

			if(battleManager.bIsSinglePlayerCampaign)
			{
				PlayerData playerData																 = GameSystems.Instance.playerData;
				// singlePlayerLevel is 1-based, so level 1 reads entry 0.
				PlayerData.CampaignData campaignData 															 = playerData.aCampaignData[battleManager.singlePlayerLevel-1];
				int nPreviousNumStars		 														 = campaignData.complete;
				int nCurrentNumStars			 													 = battleManager.isVictory;

				// isVictory serves as the star count here. Going from 1 star to 3 adds 2 to
				// ACH_MISC5, while an equal or lower count adds nothing.
				int diff																			 = nCurrentNumStars - nPreviousNumStars;
				
				if(nPreviousNumStars < nCurrentNumStars)
				{
					AchievementManager.Instance.IncrementAchievementMax("ACH_MISC5", diff);
				}
				
				Web webCampaignComplete																 = new Web();
				Singleton<GameSystems>.Instance.StartCoroutine(webCampaignComplete.CampaignCompleteMission(battleManager.singlePlayerLevel, battleManager.isVictory, battleManager.foodWon, battleManager.metalWon));
			}

			// Any isVictory above 0 is a win; 3, checked below, is the top result.
			if(battleManager.isVictory > 0)
			{
				AudioManager.Instance.PlayRandomMusicTrack((int)AudioManager.MusicTracks.BattleEnd1, (int)AudioManager.MusicTracks.BattleEnd6);

				//If we are in the single player campaign, we don't want to count the achievement for new bases...
				if(!battleManager.bIsSinglePlayerCampaign && !battleManager.bIsTutorial)
				{
				  AchievementManager.Instance.IncrementAchievement("ACH_ATTACK1", 1);
					AchievementManager.Instance.IncrementAchievement("ACH_ATTACK5", 1);
				}
					
				GoalManager.Instance.IncrementGoal("GOALD_ATTACK4", 1);
				GoalManager.Instance.IncrementGoal("GOALW_ATTACK3", 1);

				if(battleManager.isVictory == 3)
					{
						//Complete Obliteration..
						AchievementManager.Instance.IncrementAchievement("ACH_ATTACK4", 1);
						GoalManager.Instance.IncrementGoal("GOALD_ATTACK1", 1);
						GoalManager.Instance.IncrementGoal("GOALW_ATTACK1", 1);
					}
			}
			else 
			{
				AudioManager.Instance.SetCurrentMusicTrack(AudioManager.MusicTracks.BattleLost, false, 120.0f );
			}
						
			// These add the player's current food and metal totals, not only what this battle
			// took.
			AchievementManager.Instance.IncrementAchievement("ACH_RESOURCE4", battleManager.playerFood);
			GoalManager.Instance.IncrementGoal("GOALW_RESOURCE1", battleManager.playerMetal );

			BusinessAnalyticsManager.Instance.SendCustomUserEvent ("battle complete", 
			                                                       GameSystems.Instance.GetUserIdString(),
			                                                       battleManager.battleId.ToString(),
			                                                       battleManager.targetUserId.ToString(),
			                                                       GameSystems.Instance.GetUserIdString(),
			                                                       battleManager.isVictory > 0 ? 1 : 0);
			
		}

		// In the tutorial the end button stays visible.
		if(goEndBattleButton != null && !BattleManager.Instance.bIsTutorial)
		{
			goEndBattleButton.SetActive(false);
		}
		

	}

	//Allows for a delay after the battle...
	void PushScreenPostBattle()
	{
		// Called by name through the Invoke in OnBattleComplete, 3 seconds after the battle ends.
		StructureController.Instance.PushScreen("ScreenPostBattle");
		HideForPostBattle();

		//If we have won, play the appropriate music track...
		if(BattleManager.Instance.isVictory > 0)
		{
			//Congratulations
			AudioManager.Instance.SetCurrentMusicTrack(AudioManager.MusicTracks.Main, false, 120.0f );

			// One sting plays per two prestige, rounded up, 0.857 s apart and starting at once.
			// With prestigeWon 5 the loop runs at 0, 2 and 4, invoking PlayPrestigeSting1, 2 and 3
			// at 0, 0.857 and 1.714 s.
			int prestigeTier = 0;
			//Prestige Noise :D
			for(int prestigeIdx = 0; prestigeIdx < BattleManager.Instance.prestigeWon; prestigeIdx+=2)
			{
				float delayInSeconds = (prestigeTier * 0.857f);
				prestigeTier++;
				Invoke("PlayPrestigeSting" + prestigeTier, delayInSeconds);
			}
			
		}
	}


	/// <summary>
	/// Each sting method plays once the music clip whose MusicTracks value indexes AudioManager's
	/// music array; they are reached only through the string-built Invoke above.
	/// </summary>
	private void PlayPrestigeSting1()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Instance.music[(int)AudioManager.MusicTracks.Prestige_1], Vector3.zero );
	}

	private void PlayPrestigeSting2()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Instance.music[(int)AudioManager.MusicTracks.Prestige_2], Vector3.zero );
	}

	private void PlayPrestigeSting3()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Instance.music[(int)AudioManager.MusicTracks.Prestige_3], Vector3.zero );
	}

	private void PlayPrestigeSting4()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Instance.music[(int)AudioManager.MusicTracks.Prestige_4], Vector3.zero );
	}

	private void PlayPrestigeSting5()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Instance.music[(int)AudioManager.MusicTracks.Prestige_5], Vector3.zero );
	}

	private void PlayPrestigeSting6()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Instance.music[(int)AudioManager.MusicTracks.Prestige_6], Vector3.zero );
	}

	private void PlayPrestigeSting7()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Instance.music[(int)AudioManager.MusicTracks.Prestige_7], Vector3.zero );
	}

	private void PlayPrestigeSting8()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Instance.music[(int)AudioManager.MusicTracks.Prestige_8], Vector3.zero );
	}



	/// <summary>
	/// Adds an archetype to the next free deploy slot the first time it appears with a nonzero
	/// count; later calls only change its count label. The first slot is highlighted when a new
	/// archetype arrives.
	/// </summary>
	public void SetUnits(ActorManager.Archetype archetype, int nCount, int level)
	{
		int index					= (int)archetype;
		// see if unit type already exist...
		// if already exist, just update the count.
		// else create new unit and show in HUD.

		//Check if the current unit type has already been added...
		bool bFound					= false;
		int nUnitIndex				= 0;
		// After the loop, nUnitIndex is the matching slot, or units.Count when absent, which is
		// the slot the new entry takes once it is added.
		for(nUnitIndex = 0; nUnitIndex < units.Count; nUnitIndex++)
		{
			Units unitStruct = units[nUnitIndex];

			if(unitStruct.archetype == (int)archetype)
			{
				bFound = true;
				
				break;
			}
		}

		// A count of 0 for a known archetype shows "0x" but keeps the slot and its listener; a 0
		// for an unknown archetype is ignored.
		if(bFound && nCount == 0)
		{
			aDepButtons[nUnitIndex].unitCountText.text = nCount+"x";
			aDepButtons[nUnitIndex].unitCountText.Commit();
		}
		
		if(aDepButtons != null && nCount != 0)
		{
			if(!bFound)
			{
				Units unitToAdd = new Units();
				unitToAdd.archetype = index;
				unitToAdd.count = nCount;
				unitToAdd.level = level;
				units.Add(unitToAdd);

				//Get the player..
				GameSystems gameSys = GameSystems.Instance;
				PlayerData playerData = gameSys.playerData;

				//Determine the correct sprite..
				string unitSprite = string.Empty;
				// The icon comes from archetype and allegiance: Alien players get the A-prefixed
				// sprite and any other allegiance the H-prefixed one. An archetype not listed
				// leaves the name empty.
				switch(index)
				{
					case(int)ActorManager.Archetype.CloseRange:
						unitSprite = playerData.allegiance == Allegiance.Alien ? "UI_Icon_ACloseRange" : "UI_Icon_HCloseRange";
						break;
					case(int)ActorManager.Archetype.LongRange:
						unitSprite = playerData.allegiance == Allegiance.Alien ? "UI_Icon_ALongRange" : "UI_Icon_HLongRange";
						break;
					case(int)ActorManager.Archetype.Scout:
						unitSprite = playerData.allegiance == Allegiance.Alien ? "UI_Icon_AScout" : "UI_Icon_HScout";
						break;
					case(int)ActorManager.Archetype.CloseRangeElite:
						unitSprite = playerData.allegiance == Allegiance.Alien ? "UI_Icon_ACloseRangeElite" : "UI_Icon_HCloseRangeElite";
						break;
					case(int)ActorManager.Archetype.LongRangeElite:
						unitSprite = playerData.allegiance == Allegiance.Alien ? "UI_Icon_ALongRangeElite" : "UI_Icon_HLongRangeElite";
						break;
					case(int)ActorManager.Archetype.ScoutElite:
						unitSprite = playerData.allegiance == Allegiance.Alien ? "UI_Icon_AScoutElite" : "UI_Icon_HScoutElite";
						break;
					case(int)ActorManager.Archetype.Healer:
						unitSprite = playerData.allegiance == Allegiance.Alien ? "UI_Icon_AHealer" : "UI_Icon_HHealer";
						break;
					case(int)ActorManager.Archetype.HeavyWeapons:
						unitSprite = playerData.allegiance == Allegiance.Alien ? "UI_Icon_AHeavyWeapons" : "UI_Icon_HHeavyWeapons";
						break;
				}

				//set the sprite on the unit image...
				aDepButtons[nUnitIndex].unitSprite.SetSprite(unitSprite);

				//Set the base sprite of the button...
				aDepButtons[nUnitIndex].buttonSprite.SetSprite("UI_IconBase_05");
						
				//Set the first one to be highlighted
				if(currentHighlightedUnit != 0)
				{
					this.ActivateUnitHighlight(unitButtons[0]);
				}

				//Now lets add the click listener, and enable the target swish...
				GameObject unitButton			= unitButtons[nUnitIndex];
				tk2dUIItem uiItem				= unitButton.GetComponent<tk2dUIItem>();
				// The click listener is added only when an archetype first claims a slot, so
				// repeat counts do not add it twice.
				uiItem.OnClickUIItem			+= this.Unit_OnClickUIItem;
				tk2dUITweenItem uiTweenItem		= unitButton.GetComponent<tk2dUITweenItem>();
				uiTweenItem.enabled				= true;

				//Show the unit image, count and level...
				aDepButtons[nUnitIndex].unitSprite.gameObject.SetActive(true);
				aDepButtons[nUnitIndex].unitCountText.gameObject.SetActive(true);
				aDepButtons[nUnitIndex].unitLevel.ShowLevelStars(level);

			}

			// Shared by new and existing slots; a count of 5 shows "5x".
			aDepButtons[nUnitIndex].unitCountText.text = nCount+"x";
			aDepButtons[nUnitIndex].unitCountText.Commit();
		}
	}

	/// <summary>
	/// 125 seconds shows "2m 5s", while 45 shows "45s" because the minutes part is dropped when it
	/// is zero. The cache is updated even when the label is missing.
	/// </summary>
	public void SetBattleTimer(int nSeconds)
	{
		if(battleTimerLast != nSeconds)
		{
			if(battleTimerText != null)
			{
				int minutes = nSeconds / 60;
				int seconds = nSeconds - (minutes * 60);

				if(minutes > 0)
				{
					battleTimerText.text = minutes + "m " ;
				}
				else
				{
					battleTimerText.text = string.Empty;
				}

				battleTimerText.text += seconds + "s" ;
				
				battleTimerText.Commit();
			}

			battleTimerLast = nSeconds;
		}
	}

	public void SetTargetName(string targetName)
	{
		if(targetNameText != null)
		{
			targetNameText.text = targetName;
			targetNameText.Commit();
		}
	}

	/// <summary>
	/// The replay flag is read on each call to choose the label; one cache covers both labels.
	/// </summary>
	public void SetMetalTarget(int newValue)
	{
		
		//Update everything for target capcity!!!
		if(targetMetalLast != newValue)
		{
			bool bIsReplay = BattleManager.Instance.bIsReplay;
			if(bIsReplay)
			{
				if(availableLootReplayMetalText != null)
				{
					availableLootReplayMetalText.text = string.Format("{0:#,0}", newValue);
					availableLootReplayMetalText.Commit();
				}
			}
			else
			{
				if(availableLootBattleMetalText != null)
				{
					availableLootBattleMetalText.text = string.Format("{0:#,0}", newValue);
					availableLootBattleMetalText.Commit();
				}

			}

			targetMetalLast = newValue;
		}
	}

	public void SetFoodTarget(int newValue)
	{
		if(targetFoodLast != newValue)
		{
			bool bIsReplay = BattleManager.Instance.bIsReplay;
			if(bIsReplay)
			{
				if(availableLootReplayFoodText != null)
				{
					availableLootReplayFoodText.text = string.Format("{0:#,0}", newValue);
					availableLootReplayFoodText.Commit();				  
				}
			}
			else
			{
				if(availableLootBattleFoodText != null)
				{
					availableLootBattleFoodText.text = string.Format("{0:#,0}", newValue);
					availableLootBattleFoodText.Commit();
				}
			}

			targetFoodLast = newValue;
		}
	}


	/// <summary>
	/// The gauge fill is value over capacity, so 750 of 1000 gives 0.75. The cache is only updated
	/// when the progress bar exists.
	/// </summary>
	public void SetMetalPlayer(int newValue, int capacity)
	{
		
		if(gaugeMetalProgressBar != null && playerMetalLast != newValue)
		{
			float metalUsageRatio = (float)newValue/(float)capacity;
		
			gaugeMetalProgressBar.Value = metalUsageRatio;
			
			if(gaugeMetalText != null)
			{
				gaugeMetalText.text = string.Format("{0:#,0}",newValue);
				gaugeMetalText.Commit();
			}

			playerMetalLast = newValue;
		}
	}

	/// <summary>
	/// Also called from the next-target purchase paths, so the gauge reflects food spent there.
	/// </summary>
	public void SetFoodPlayer(int newValue, int capacity)
	{

		if(gaugeFoodProgressBar != null && playerFoodLast != newValue)
		{
			float foodUsageRatio		= (float)newValue/(float)capacity;
		
			gaugeFoodProgressBar.Value	= foodUsageRatio;

			if(gaugeFoodText != null)
			{
				gaugeFoodText.text		= string.Format("{0:#,0}",newValue);
				gaugeFoodText.Commit();
			}

			playerFoodLast = newValue;
		}
	}
	
	/// <summary>
	/// Nothing is cached here; the ore label is rewritten on every call.
	/// </summary>
	public void SetOrePlayer(int newValue)
	{
		if(gaugeOreText != null)
		{
			gaugeOreText.text = string.Format("{0:#,0}",newValue);
			gaugeOreText.Commit();
		}
	}
	
	public void SetDamagePercentage(int newDamagePercentage)
	{
		if(damagePercentage != newDamagePercentage)
		{
			damagePercentage				= newDamagePercentage;
			
			damagePercentageText.text		= newDamagePercentage.ToString()+"%";
			damagePercentageText.Commit();
		}
	}
	
	/// <summary>
	/// Waits three seconds in an endless loop and does nothing between waits.
	/// </summary>
	private IEnumerator DebugGaugeValue()
	{
		while(true)
		{
			yield return new WaitForSeconds(3.0f);
		}
	}

	public void HideForPostBattle()
	{
		// Deactivating the first unit button's parent hides every button that shares that parent.
		GameObject goUnits = unitButtons[0].transform.parent.gameObject;
		goUnits.SetActive(false);
		goBattleTimer.SetActive(false);
		goEndBattleButton.SetActive(false);
		goNextTargetButton.SetActive(false);
		goAttackButton.SetActive(false);
		instructions.SetActive(false);
	}
}
