/*
 * Drives the barracks unit-training screen: it shows one train button per unit archetype and one
 * untrain button per training-queue slot, and keeps the queue, the food and ore balances, and the
 * server in step with what the player taps. Tapping a train or untrain button changes one unit.
 * Holding it for half a second repeats the change about ten times a second, and Update counts the
 * changes in unitChangeAmount until release. StartTraining or CancelTraining then sends that count
 * to the server. Every frame, ProcessUnitQueue refreshes the front queue slot and removes
 * archetypes the barracks has finished. Food shortfalls and the finish-now button both go through
 * a confirm-ore screen, whose callback completes the purchase.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using SimpleJSON;

public class ScreenUnitTraining : StructureScreen 
{
	public static string screenName = "ScreenUnitTraining";
	public UITrainUnitButton[] trainUnitButtons;
	public UITrainUnitInfoButton[] trainUnitInfoButtons;
	public UIUntrainUnitButton[] untrainUnitButtons;
	public GameObject[] unitTrainedCountLabels;
	public GameObject unitInfoPanel;
	public GameObject unitTrainingGroup;
	public GameObject totalTrainingTimeText;
	public GameObject unitCapacityText;
	public GameObject finishNowText;
	public GameObject btnFinishNow;
	public GameObject btnExit;
	public GameObject slotsFreeText;
	
	public bool DBGUnlockAllUnits = false; //debug var to unlock all units
	
	//--------------------
	UITrainUnitButton.ButtonClicked[] trainUnitButtonClickDelegates;
	UITrainUnitButton.ButtonReleased[] trainUnitButtonReleasedDelegates;
	UIUntrainUnitButton.ButtonClicked[] untrainUnitButtonClickDelegates;
	UIUntrainUnitButton.ButtonReleased[] untrainUnitButtonReleasedDelegates;
	BuildingBarracks.UnitTrainingCompleted unitTrainingCompletedDelegate;
	
	BuildingBarracks buildingBarracks;
	
	/// <summary>
	/// Archetype remembered while the confirm-ore screen is open, because the button release resets
	/// currentUnitArchetype before the player can confirm.
	/// </summary>
	ActorManager.Archetype unitArchetypeToTrainWithOre;
	/// <summary>
	/// Archetype whose button is being pressed, or UnitCount when none is. Update only runs the
	/// hold logic while this holds a real archetype.
	/// </summary>
	ActorManager.Archetype currentUnitArchetype;
	/// <summary>
	/// Archetype at the front of the barracks queue on the last ProcessUnitQueue pass, with
	/// UnitCount meaning none. A change in the front archetype tells ProcessUnitQueue that the
	/// previous one has finished.
	/// </summary>
	ActorManager.Archetype lastUnitTrainedArchetype;
	
	/// <summary>
	/// Seconds the current train or untrain button has been held. A release below buttonHeldTimeMin
	/// counts as a single tap.
	/// </summary>
	float buttonHeldTime;
	const float	buttonHeldTimeMin = 0.5f;
	/// <summary>
	/// Number of units added or removed during the current press. StartTraining and CancelTraining
	/// send this number to the server and do nothing when it is zero or less.
	/// </summary>
	int unitChangeAmount;
	/// <summary>
	/// Accumulates unitSpawnRatePerSecond * deltaTime, and each whole unit reached causes one add
	/// or remove. At 60 fps about 0.167 is added per frame, so one unit changes every six frames,
	/// about ten a second.
	/// </summary>
	float unitChangeTime;
	const float unitSpawnRatePerSecond = 10.0f;
	
	//Unit Capacity
	int unitCapacity;
	
	bool untrainUnitButtonPressed;
	bool trainUnitButtonPressed;
	bool finishNowButtonInProgress;

	/// <summary>
	/// Food the player lacks for the unit being added, used to price the ore top-up.
	/// </summary>
	int resourceShortfall;
	int unitToTrainCost;
	int oreCost;
	
	/// <summary>
	/// Runs the press-and-hold repeat for whichever button is down, then refreshes the queue
	/// display every frame.
	/// </summary>
	void Update()
	{
		//Update Unit Change tween
		if(currentUnitArchetype != ActorManager.Archetype.UnitCount)
		{
			if (trainUnitButtonPressed)
			{
				buttonHeldTime += Time.deltaTime;
				if(buttonHeldTime >=  buttonHeldTimeMin)
				{
					// Checks capacity before each repeat. With unitCapacity 20, 18 in use and a
					// unit size of 3, the sum is 21, so the hold stops and the units added so far
					// are sent.
					int totalBarracksCapacityInUse = BuildingManager.Instance.GetCurrentUnitInTrainingCapacity();
					
					int unitSize = buildingBarracks.GetUnitToTrainSize(currentUnitArchetype);
	
					
					if( totalBarracksCapacityInUse + unitSize <= unitCapacity )
					{
						unitChangeTime += unitSpawnRatePerSecond * Time.deltaTime;
						if(unitChangeTime >= 1.0f)
						{
							AddUnit();
							unitChangeTime -= 1.0f;
							
							// The first unit of a hold starts a server request right away.
							// StartCoroutine runs StartTraining up to its first yield, so it reads
							// unitChangeAmount while the value is still 1.
							if(unitChangeAmount == 1)
							{
								Singleton<GameSystems>.Instance.StartCoroutine(StartTraining());
							}
						}
					}
					else
					{
						// Capacity is full, so the hold ends here. The count is reduced by one
						// before the request is sent, and the flag is cleared so the later release
						// does not send it again.
						unitChangeAmount--;
						UpdateUnitTrainingButtonStatus(totalBarracksCapacityInUse);
						Singleton<GameSystems>.Instance.StartCoroutine(StartTraining());
						trainUnitButtonPressed = false;						
					}
				}
			}
			else if(untrainUnitButtonPressed)
			{
				buttonHeldTime += Time.deltaTime;
				if(buttonHeldTime >= buttonHeldTimeMin)
				{
					// Removal repeats only while this archetype still has queued units. After
					// that, the accumulated count is sent as a cancellation and the hold ends.
					if(buildingBarracks.GetUnitToTrainCount(currentUnitArchetype) > 0)
					{
						unitChangeTime += unitSpawnRatePerSecond * Time.deltaTime;
						if(unitChangeTime >= 1.0f)
						{
							RemoveUnitFromQueue(currentUnitArchetype);
							unitChangeAmount++;
							unitChangeTime -= 1.0f;					
						}
					}
					else
					{
						Singleton<GameSystems>.Instance.StartCoroutine(CancelTraining());
						//Disable Button press
						untrainUnitButtonPressed = false;
					}
				}	
			}			
		}
			
		ProcessUnitQueue();
	}
		
	//---------------------------
	private void InitialiseEvents()
	{
		tk2dUIItem buttonItem;
		if(btnFinishNow)
		{			
			buttonItem = btnFinishNow.GetComponent<tk2dUIItem>();
			buttonItem.OnClick += BtnFinishNow_OnClick;
			buttonItem.OnUpUIItem += Item_OnUpUIItem;
			buttonItem.OnDownUIItem += Item_OnDownUIItem;
		}
		
		if(btnExit)
		{			
			buttonItem = btnExit.GetComponent<tk2dUIItem>();
			buttonItem.OnClick += BtnExit_OnClick;
			buttonItem.OnUpUIItem += Item_OnUpUIItem;
			buttonItem.OnDownUIItem += Item_OnDownUIItem;
		}
		
	}
	
	private void FinaliseEvents()
	{
		tk2dUIItem buttonItem;

		if(btnExit)
		{			
			buttonItem = btnExit.GetComponent<tk2dUIItem>();
			buttonItem.OnClick -= BtnExit_OnClick;
			buttonItem.OnUpUIItem -= Item_OnUpUIItem;
			buttonItem.OnDownUIItem -= Item_OnDownUIItem;
		}
		
		if(btnFinishNow)
		{
			buttonItem = btnFinishNow.GetComponent<tk2dUIItem>();
			buttonItem.OnClick -= BtnFinishNow_OnClick;
			buttonItem.OnUpUIItem -= Item_OnUpUIItem;
			buttonItem.OnDownUIItem -= Item_OnDownUIItem;
		}
	}
	
	//----------------------------
	#region Button functionality 
	public override void Enable() 
	{
		buildingBarracks = BuildingManager.Instance.BuildingSelected as BuildingBarracks;
		unitCapacity = BuildingManager.Instance.GetTotalUnitCapacity();
		
		InitialiseEvents();
		InitialiseButtons();
		
		unitTrainingCompletedDelegate = new BuildingBarracks.UnitTrainingCompleted(UnitTrainingCompleted);
		buildingBarracks.SetUnitTrainingCompletedDelegate(unitTrainingCompletedDelegate);
		//------------------
		
		UpdateUnitCapacityText();
		UpdateUnitsTrainedText();
		ShowUnitTrainingPanel();
		
		currentUnitArchetype = ActorManager.Archetype.UnitCount;
		lastUnitTrainedArchetype = ActorManager.Archetype.UnitCount;		
		buttonHeldTime = 0.0f;
		unitChangeTime = 0.0f;
	}
	
	/// <summary>
	/// Releases the train buttons and disables the info buttons beneath them, then unhooks the
	/// finish-now and exit handlers.
	/// </summary>
	public override void Disable() 
	{
		//Cleanup button events and resources
		for(int index = 0; index < (int)ActorManager.Archetype.UnitCount; index++)
		{
			if(trainUnitButtons[index])
			{
				trainUnitButtons[index].CleanUp();
				
				for(int childIndex = 0; childIndex < trainUnitButtons[index].transform.childCount; childIndex++)
				{
					GameObject childButtonObject = trainUnitButtons[index].transform.GetChild(childIndex).gameObject;
					
					if( childButtonObject.name == "InfoButton" )
					{
						UITrainUnitInfoButton trainUnitButton = childButtonObject.GetComponent<UITrainUnitInfoButton>();
						trainUnitButton.Disable();
					}
				}
			}
		}

		FinaliseEvents();
	}
	//----------------------------
	
	private void InitialiseButtons()
	{
		PlayerData playerData = Singleton<GameSystems>.Instance.playerData;
		List<ActorManager.Archetype> unitsTrainingArchetypeQueue = buildingBarracks.GetUnitTrainingArchetypeQueue();
		
		int trainUnitButtonCount = (int)ActorManager.Archetype.UnitCount;
		int trainingQueueCount = unitsTrainingArchetypeQueue.Count;
		
		trainUnitButtonClickDelegates = new UITrainUnitButton.ButtonClicked[trainUnitButtons.Length];
		trainUnitButtonReleasedDelegates = new UITrainUnitButton.ButtonReleased[trainUnitButtons.Length];
		
		untrainUnitButtonClickDelegates = new UIUntrainUnitButton.ButtonClicked[untrainUnitButtons.Length];
		untrainUnitButtonReleasedDelegates = new UIUntrainUnitButton.ButtonReleased[untrainUnitButtons.Length];

		for(int index = 0; index < trainUnitButtonCount; index++)
		{

			if(trainUnitButtons[index])
			{
				// A locked button has its collider turned off so it cannot be pressed, and its
				// trained-count label and child objects are hidden.
				bool isLocked = playerData.aUnitLevels[index] == 0 && !DBGUnlockAllUnits;
				
				BoxCollider collider = trainUnitButtons[index].GetComponent<BoxCollider>();
				if(collider)
				{
					collider.enabled = !isLocked;					
				}
				
				if(unitTrainedCountLabels[index])
				{
					unitTrainedCountLabels[index].SetActive(!isLocked);
				}
				
				if(isLocked)
				{
					//Setup sprite to show locked button status
					tk2dSprite buttonSprite = trainUnitButtons[index].GetComponent<tk2dSprite>();
					buttonSprite.SetSprite("UI_IconBase_08");
					
					//Remove info button
					for(int childIndex = 0; childIndex < trainUnitButtons[index].transform.childCount; childIndex++)
					{
						trainUnitButtons[index].transform.GetChild(childIndex).gameObject.SetActive(false);						
					}
				}
				else
				{
					// Unit levels start at 1 but the cost table starts at 0. A level of 2
					// therefore reads unitCosts[index,1], and the Max keeps the column from going
					// negative.
					int unitLevel = Mathf.Max(playerData.aUnitLevels[index] - 1, 0);
					//Setup sprite for unlocked button
					UITrainUnitButton unitTrainingButton = trainUnitButtons[index].GetComponent<UITrainUnitButton>();
					unitTrainingButton.unitArchetype = (ActorManager.Archetype)index;
					
					tk2dSprite buttonSprite = trainUnitButtons[index].GetComponent<tk2dSprite>();
					buttonSprite.SetSprite("UI_IconBase_05");
					
					//Activate info button
					for(int childIndex = 0; childIndex < trainUnitButtons[index].transform.childCount; childIndex++)
					{
						GameObject childButtonObject = trainUnitButtons[index].transform.GetChild(childIndex).gameObject;
						childButtonObject.SetActive(true);
						
						if( childButtonObject.name == "InfoButton" )
						{
							UITrainUnitInfoButton trainUnitButton = childButtonObject.GetComponent<UITrainUnitInfoButton>();						
							trainUnitButton.Enable(UnitInfoButtonClicked); 
						}
					}

					int unitTrainingCost = Singleton<GameSystems>.Instance.gameData.unitCosts[index,unitLevel];
					
					trainUnitButtonClickDelegates[index] = new UITrainUnitButton.ButtonClicked(TrainUnitButtonClicked);
					trainUnitButtonReleasedDelegates[index] = new UITrainUnitButton.ButtonReleased(TrainUnitButtonReleased);
					
					trainUnitButtons[index].Unlock(trainUnitButtonClickDelegates[index], trainUnitButtonReleasedDelegates[index], unitTrainingCost);
				}
			}
			
			if(untrainUnitButtons[index])
			{
				untrainUnitButtonClickDelegates[index] = new UIUntrainUnitButton.ButtonClicked(UntrainUnitButtonClicked);
				untrainUnitButtonReleasedDelegates[index] = new UIUntrainUnitButton.ButtonReleased(UntrainUnitButtonReleased);
			}
			
			// Only queue slots holding at least one unit get an active untrain button, showing
			// that archetype and its count. Every other slot is disabled.
			if(index < trainingQueueCount)
			{
				ActorManager.Archetype unitToTrainArchetype = unitsTrainingArchetypeQueue[index];
				
				if(buildingBarracks.GetUnitToTrainCount(unitToTrainArchetype) > 0)
				{
					
					untrainUnitButtons[index].Enable( unitToTrainArchetype,  untrainUnitButtonClickDelegates[index],  untrainUnitButtonReleasedDelegates[index] );
					untrainUnitButtons[index].UpdateUnitTrainingCountText(buildingBarracks.GetUnitToTrainCount(unitToTrainArchetype));
				}
				else
				{
					untrainUnitButtons[index].Disable();
				}
			}
			else
			{
				untrainUnitButtons[index].Disable();
			}
		}
		
		UpdateUnitTrainingButtonStatus(BuildingManager.Instance.GetCurrentUnitInTrainingCapacity());
		ShowUnitTrainingPanel();
		UpdateFinishNowText();
		UpdateUnitTrainingText();
	}

	/// <summary>
	/// Adds one unit of currentUnitArchetype when the player's food covers its cost. Otherwise it
	/// ends the press, sends the units gathered so far, and opens a confirm-ore screen priced for
	/// the missing food.
	/// </summary>
	private void AddUnit()
	{
		GameSystems gameSystems = Singleton<GameSystems>.Instance;
		unitToTrainCost = buildingBarracks.GetUnitToTrainCost(currentUnitArchetype);
		if(gameSystems.playerData.food >= unitToTrainCost)
		{
			unitChangeAmount++;
			AddUnitToQueue();
		}
		else
		{
			LocalisationManager localisationManager = LocalisationManager.Instance;
			StructureController structureController = StructureController.Instance;
			
			//Cancel increasing the unit in training until purchased with more ore.
			float foodPerMin = BuildingManager.Instance.GetTotalFoodPerMinute();
			int totalBarracksCapacityInUse = BuildingManager.Instance.GetCurrentUnitInTrainingCapacity();
			UpdateUnitTrainingButtonStatus(totalBarracksCapacityInUse);
			
			unitChangeAmount--;
			Singleton<GameSystems>.Instance.StartCoroutine(StartTraining());
			
			// unitToTrainCost is lowered to the food the player has, so that if ore is bought,
			// AddUnitToQueue takes all remaining food and the ore covers the rest.
			resourceShortfall = unitToTrainCost - gameSystems.playerData.food;
			unitToTrainCost = gameSystems.playerData.food;
			
			unitArchetypeToTrainWithOre = currentUnitArchetype;
			// Minutes of food production needed to cover the shortfall, turned into ore and
			// rounded up. For example, a shortfall of 300 with 600 food a minute gives 0.5
			// minutes. With orePerMinCost at 4, that costs 2 ore.
			float mins = ((float)resourceShortfall / foodPerMin);

			//Convert mins to ore cost
			oreCost = Mathf.CeilToInt(mins * Singleton<GameSystems>.Instance.orePerMinCost);
			
			structureController.PushScreen(ScreenConfirmOre.screenName);
			GameObject structureScreen = structureController.GetCurrentScreen();			
			
			ScreenConfirmOre screenConfirmOre = structureScreen.GetComponent<ScreenConfirmOre>();
			string resource = "FOOD";
			string title = localisationManager.GetString("confirm_ore_purchase_resource_shortfall_title");
			string message = localisationManager.GetString("confirm_ore_purchase_resource_shortfall_text");
			
			screenConfirmOre.InitialiseElements( string.Format(title, resource), string.Format(message, resourceShortfall, resource.ToLower()), oreCost, PurchaseUnitWithOre );
			
			trainUnitButtonPressed = false;
		}
		
		UpdateUnitTrainingText();
		UpdateFinishNowText();
	}
	
	/// <summary>
	/// Puts one unit of currentUnitArchetype into the barracks queue and charges unitToTrainCost in
	/// food. The caller must set unitToTrainCost beforehand.
	/// </summary>
	private void AddUnitToQueue(int oreAmount = 0)
	{		
		if(buildingBarracks.GetTrainingQueueCount() == 0)
		{
			unitTrainingGroup.SetActive(true);
		}
		
		
		GameSystems gameSystems = Singleton<GameSystems>.Instance;
		
		
		int currentUnitArchetypeIndex = (int)currentUnitArchetype;
		// The player's unit level minus one becomes an ActorLevel, and that plus one is passed to
		// the barracks. For example, level 2 becomes ActorLevel value 1 and is passed as value 2.
		ActorManager.ActorLevel trainedUnitLevel = (ActorManager.ActorLevel)(Singleton<GameSystems>.Instance.playerData.aUnitLevels[currentUnitArchetypeIndex] - 1);
		// The out parameter overwrites the local with the queue slot that holds this archetype,
		// and that slot selects the untrain button. A returned count of 1 means the archetype has
		// just entered the queue, so its button is enabled.
		int unitTrainingCount = buildingBarracks.AddUnitToTrainingQueue( currentUnitArchetype, trainedUnitLevel + 1, out currentUnitArchetypeIndex );
		
		UIUntrainUnitButton untrainUnitButton = untrainUnitButtons[currentUnitArchetypeIndex];
		if(unitTrainingCount == 1)
		{
			untrainUnitButton.Enable( currentUnitArchetype, untrainUnitButtonClickDelegates[currentUnitArchetypeIndex],  untrainUnitButtonReleasedDelegates[currentUnitArchetypeIndex] );
		}
		
		//Update Unit Training Count Text
		untrainUnitButton.UpdateUnitTrainingCountText(unitTrainingCount);
		
		//Update resource bars
		gameSystems.playerData.food -= unitToTrainCost;
		gameSystems.uiHud.UpdateGaugeFood(gameSystems.playerData);
		
		GoalManager.Instance.IncrementGoal("GOALD_RESOURCE4", unitToTrainCost);
		
		UpdateFinishNowText();
		StructureController.Instance.RefreshResourceBars();
		UpdateUnitCostColours();
		
		//Business Analytics
		BusinessAnalyticsManager.Instance.SendVirtualItemEvent("train", 1, currentUnitArchetype.ToString() + " level " + trainedUnitLevel.ToString(), Singleton<GameSystems>.Instance.GetUserIdString(), unitToTrainCost);
	}
	
	/// <summary>
	/// Callback from the confirm-ore screen when food ran short. It closes that screen, takes the
	/// ore, queues the remembered archetype, and sends it as a single unit paid partly with ore.
	/// currentUnitArchetype can be cleared straight after, because StartTraining reads it before
	/// its first yield.
	/// </summary>
	void PurchaseUnitWithOre()
	{
		//Remove Confirmation Pane
		StructureController structure = StructureController.Instance;
		structure.PopScreen();
			
		//Update Ore for purchase
		Singleton<GameSystems>.Instance.playerData.ore -= oreCost;
		Singleton<GameSystems>.Instance.uiHud.UpdateGaugeOre(Singleton<GameSystems>.Instance.playerData);
		
		//Add Unit Into Training Queue
		currentUnitArchetype = unitArchetypeToTrainWithOre;	
		unitChangeAmount = 1;
		AddUnitToQueue(oreCost);
		Singleton<GameSystems>.Instance.StartCoroutine(StartTraining(oreCost));
		
		//Reset Unit Button
		currentUnitArchetype = ActorManager.Archetype.UnitCount;	
	}
	
	/// <summary>
	/// Asks each train button to recolour its cost text using its own index.
	/// </summary>
	private void UpdateUnitCostColours()
	{
		for(int i = 0; i < trainUnitButtons.Length; i++)
		{
			trainUnitButtons[i].UpdateCostTextColour(i);
		}
	}

	
	/// <summary>
	/// Takes one unit of the given archetype off the barracks queue and updates that slot's untrain
	/// button. Food is refunded only while an untrain button is held. Removals that come from
	/// finished training therefore leave food unchanged.
	/// </summary>
	private bool RemoveUnitFromQueue(ActorManager.Archetype unitArchetypeToRemove)
	{
		int unitArchetypeIndex;
		int unitTrainingCount = buildingBarracks.RemoveUnitFromTrainingQueue( unitArchetypeToRemove, out unitArchetypeIndex );
		bool needToCallServer = true;
		
		UIUntrainUnitButton untrainUnitButton = untrainUnitButtons[unitArchetypeIndex];

		//Update Unit Training count text
		untrainUnitButton.UpdateUnitTrainingCountText(unitTrainingCount);
		
		GameSystems gameSystems = Singleton<GameSystems>.Instance;
	
		if(untrainUnitButtonPressed)
		{
			// The refund is capped at food capacity. With food 950, cost 100 and capacity 1000,
			// food becomes 1000.
			gameSystems.playerData.food = Mathf.Min (gameSystems.playerData.food + buildingBarracks.GetUnitToTrainCost(unitArchetypeToRemove), BuildingManager.Instance.GetTotalFoodCapacity() );
			gameSystems.uiHud.UpdateGaugeFood(gameSystems.playerData);
			
			GoalManager.Instance.IncrementGoal("GOALD_RESOURCE4", -buildingBarracks.GetUnitToTrainCost(unitArchetypeToRemove));
		}
		
		if(unitTrainingCount == 0)
		{
			int trainingQueueCount = buildingBarracks.GetTrainingQueueCount();
		
			// When an archetype leaves the queue, each later slot's archetype, count and sprite
			// move one button left. The button after the new last slot is then disabled. For
			// example, removing B from A, B, C moves C to slot 1 and disables slot 2.
			for(int index = unitArchetypeIndex; index < trainingQueueCount; index++)
			{
				int unitToTrainIndex = index + 1;
				ActorManager.Archetype unitArchetype = untrainUnitButtons[unitToTrainIndex].unitArchetype;
				untrainUnitButtons[index].UpdateUnitTrainingCountText(buildingBarracks.GetUnitToTrainCount(unitArchetype));
				untrainUnitButtons[index].unitArchetype = unitArchetype;
				untrainUnitButtons[index].SetUnitSprite();
			}
			untrainUnitButtons[trainingQueueCount].Disable();
			// Cleared so ProcessUnitQueue does not remove this archetype a second time on the next
			// frame.
			lastUnitTrainedArchetype = ActorManager.Archetype.UnitCount;
			
			if(buildingBarracks.GetTrainingQueueCount() == 0)
			{
				unitTrainingGroup.SetActive(false);
			}
		}
		
		UpdateFinishNowText();
		UpdateUnitTrainingText();
		StructureController.Instance.RefreshResourceBars();
		UpdateUnitCostColours();
		
		int totalBarracksCapacityInUse = BuildingManager.Instance.GetCurrentUnitInTrainingCapacity();
		UpdateUnitTrainingButtonStatus(totalBarracksCapacityInUse);
		
		return needToCallServer;
	}
	
	/// <summary>
	/// Watches the front of the barracks queue each frame. When the front archetype differs from
	/// the one seen last frame, the earlier one has finished and is removed from the display. Then
	/// the total time and the front slot's count and remaining time are redrawn.
	/// </summary>
	private void ProcessUnitQueue()
	{
		if(buildingBarracks.GetTrainingQueueCount() > 0)
		{
			ActorManager.Archetype unitArchetypeTraining = buildingBarracks.GetCurrentUnitToTrainArchetype();
			
			if(lastUnitTrainedArchetype != unitArchetypeTraining)
			{
				if(lastUnitTrainedArchetype != ActorManager.Archetype.UnitCount)
				{
					RemoveUnitFromQueue(lastUnitTrainedArchetype);
				}
			}
			
			tk2dTextMesh timeText = totalTrainingTimeText.GetComponent<tk2dTextMesh>();
			timeText.text = string.Format(LocalisationManager.Instance.GetString("screen_unit_training_total_time_remaining"), Singleton<GameSystems>.Instance.FormatTimeStringFromSeconds(buildingBarracks.GetTotalUnitTrainingTime(), true));
			
			timeText.Commit();
			
			untrainUnitButtons[0].UpdateUnitTrainingCountText(buildingBarracks.GetCurrentUnitToTrainCount());
			untrainUnitButtons[0].UpdateUnitTrainingTimeText(buildingBarracks.GetCurrentUnitTrainingTimeRemaining());
			
			lastUnitTrainedArchetype = unitArchetypeTraining;
		}
	}
	//----------------------------
	// Item specific events
	private void Item_OnDownUIItem(tk2dUIItem uiItem)
	{
		if(UIShader.IsActiveShader(uiItem.gameObject, "Torus/Monochrome"))
		{
			UIShader.Enable(uiItem.gameObject, "Torus/BrightenMonochrome");
		}
		else
		{
			UIShader.Enable(uiItem.gameObject, "Torus/Brighten");
		}
	}
	
	/// <summary>
	/// Undoes Item_OnDownUIItem. A monochrome-brightened button goes back to plain monochrome, and
	/// other buttons lose the brighten shader.
	/// </summary>
	private void Item_OnUpUIItem(tk2dUIItem uiItem)
	{
		if(UIShader.IsActiveShader(uiItem.gameObject, "Torus/BrightenMonochrome"))
		{
			UIShader.Enable(uiItem.gameObject, "Torus/Monochrome");
		}
		else
		{
			UIShader.Disable(uiItem.gameObject, "Torus/Brighten");
		}
	}
	
	/// <summary>
	/// Waits twice the button's tween duration so the press animation can play before the dialog
	/// opens. The flag stops repeated taps from scheduling FinishTraining more than once. Invoke
	/// finds the method by its name, so the string has to match it.
	/// </summary>
	private void BtnFinishNow_OnClick()
	{
		if(finishNowButtonInProgress == false)
		{
			tk2dUITweenItem tween = btnFinishNow.GetComponent<tk2dUITweenItem>();
			finishNowButtonInProgress = true;
			Invoke("FinishTraining", tween.tweenDuration * 2.0f);
		}
	}
	
	/// <summary>
	/// Opens the confirm-ore dialog for finishing the whole queue now. Its message and price both
	/// come from the current remaining training time.
	/// </summary>
	void FinishTraining()
	{
		LocalisationManager localisationManager = LocalisationManager.Instance;
		StructureController structure = StructureController.Instance;
		
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
		
		structure.PushScreen(ScreenConfirmOre.screenName);
		GameObject structureScreen = structure.GetCurrentScreen();
		ScreenConfirmOre screenConfirmOre = structureScreen.GetComponent<ScreenConfirmOre>();
					
		string message = localisationManager.GetString("confirm_ore_unit_training_complete_text");
		int oreRequiredToFinishNow = GetAlienOreRequiredToFinishNow();
		screenConfirmOre.InitialiseElements(localisationManager.GetString("confirm_ore_unit_training_complete_title").ToUpper(), string.Format(message, oreRequiredToFinishNow), GetAlienOreRequiredToFinishNow(), FinishTrainingNow);
		
		finishNowButtonInProgress = false;
	}
	
	/// <summary>
	/// Confirm callback for finishing now. The ore price is worked out again, because training time
	/// keeps passing while the dialog is open. If the player has enough ore, it records the trained
	/// units, empties the queue, clears every untrain button and sends the speed-up request without
	/// waiting for it. If not, it opens the shop prompt.
	/// </summary>
	void FinishTrainingNow()
	{
		GameSystems gameSystems = Singleton<GameSystems>.Instance;
		
		//Make sure theplayer has enough ore to complete the training queue
		int oreRequiredToFinishNow = GetAlienOreRequiredToFinishNow();
		
		StructureController structure = StructureController.Instance;
		structure.PopScreen();
			
		if( oreRequiredToFinishNow <= gameSystems.playerData.ore)
		{
			AchievementManager.Instance.IncrementAchievement("ACH_UNITS1", buildingBarracks.GetTotalUnitToTrainCount());
			
			GoalManager.Instance.IncrementGoal("GOALD_UNITS1", buildingBarracks.GetTotalUnitToTrainCount());
			GoalManager.Instance.IncrementGoal("GOALW_UNITS1", buildingBarracks.GetTotalUnitToTrainCount());
			GoalManager.Instance.IncrementGoal("GOALD_ORE1", 1);
			
			buildingBarracks.EmptyTrainingQueue();
			unitTrainingGroup.SetActive(false);
		
			gameSystems.playerData.ore -= oreRequiredToFinishNow;
			gameSystems.uiHud.UpdateGaugeOre(gameSystems.playerData);
			gameSystems.uiHud.UpdateGaugeUnits();
		
			UpdateUnitCapacityText();
			UpdateUnitsTrainedText();
			
			for(int index = 0, unitButtonsCount = untrainUnitButtons.Length; index < unitButtonsCount; index++)
			{
				untrainUnitButtons[index].Disable();
				untrainUnitButtons[index].unitArchetype = ActorManager.Archetype.UnitCount;
			}

			lastUnitTrainedArchetype = ActorManager.Archetype.UnitCount;
			
			Web web = new Web();
			//Start this up as another coroutine since we don't need to wait for spend ore to call when this is done
			
			Singleton<GameSystems>.Instance.StartCoroutine(web.UnitSpeedUpTraining(buildingBarracks.gridCellIndex));
			
			StructureController.Instance.RefreshResourceBars();
			
			NotificationManager.Instance.CancelLocalNotifications();			
		}
		else
		{
			//Display Error Box prompting Alien Ore purchase option
			StructureController.Instance.PushScreen(ScreenConfirmEnterShop.screenName);
		}
	}

	private void BtnExit_OnClick()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
		StructureController.Instance.PopFullScreen();
	}
	
	//-------------------------
	//Train unit button handlers
	private void TrainUnitButtonClicked(UITrainUnitButton trainUnitButton)
	{
		UITrainUnitPanelInfo trainUnitInfoPanel = unitInfoPanel.GetComponent<UITrainUnitPanelInfo>();
		
		if(trainUnitInfoPanel.UnitArchetypeShowing == ActorManager.Archetype.UnitCount)
		{
			currentUnitArchetype = trainUnitButton.unitArchetype;
			unitChangeAmount = 0;
			buttonHeldTime = 0.0f;
			unitChangeTime = 0.0f;
			trainUnitButtonPressed = true;
		}
		else
		{
			trainUnitInfoPanel.UnitArchetypeShowing = ActorManager.Archetype.UnitCount;
			ShowUnitTrainingPanel();
		}
	}
	
	/// <summary>
	/// Ends a train press. A short tap adds one unit if it fits, or reports that the barracks is
	/// full and sends nothing. A long hold has already added its units, so the count is only
	/// reduced by one before the request is sent.
	/// </summary>
	private void TrainUnitButtonReleased(UITrainUnitButton trainUnitButton)
	{
		//Fire a server call to add a Unit to training
		if(trainUnitButtonPressed)
		{
			bool doTraining = true;
			if(buttonHeldTime < buttonHeldTimeMin)
			{
				//Cancel if the button hasn't been held for a sufficient amount of time, this was a press and release event
				int totalBarracksCapacityInUse = BuildingManager.Instance.GetCurrentUnitInTrainingCapacity();
				int unitSize = buildingBarracks.GetUnitToTrainSize(currentUnitArchetype);
				if ( totalBarracksCapacityInUse + unitSize <= unitCapacity )
				{
					AddUnit();
				}
				else
				{
					StructureController.Instance.PushErrorMessage("Barracks full! Upgrade barracks or send your units to fight!", false);
					doTraining = false;
				}
			}
			else
			{
				//Stop add increment resulting from held button being release, cancel the addition to the user
				unitChangeAmount--;
			}
			
			if(doTraining)
			{
				Singleton<GameSystems>.Instance.StartCoroutine(StartTraining());
			}
			UpdateUnitTrainingButtonStatus(BuildingManager.Instance.GetCurrentUnitInTrainingCapacity());
		}
		
		currentUnitArchetype = ActorManager.Archetype.UnitCount;	
		trainUnitButtonPressed = false;
	}
	
	/// <summary>
	/// Builds the "academy required" message. The first column of unitResearchAcademyLevels minus
	/// one is read as a building level for the archetype.
	/// </summary>
	private void TrainUnitLockedButtonClicked(UITrainUnitButton trainUnitButton)
	{
		LocalisationManager localisationManager = LocalisationManager.Instance;
		BuildingManager.BuildingLevel requiredAcademyLevel = (BuildingManager.BuildingLevel)(Singleton<GameSystems>.Instance.gameData.unitResearchAcademyLevels[(int)trainUnitButton.unitArchetype,0] - 1);
		string barracksMessage = localisationManager.GetString("screen_unit_training_acadamey_required");
		string errorMessage = string.Format(barracksMessage, localisationManager.GetString(requiredAcademyLevel.ToString()), localisationManager.GetString("building_type_" + BuildingManager.BuildingType.Academy.ToString() ) );
		StructureController.Instance.PushErrorMessage(errorMessage, false);
	}
	
	//---------------------------
	private void UntrainUnitButtonClicked(UIUntrainUnitButton untrainUnitButton)
	{
		currentUnitArchetype = untrainUnitButton.unitArchetype;
		unitChangeAmount = 0;
		buttonHeldTime = 0.0f;
		unitChangeTime = 0.0f;
		untrainUnitButtonPressed = true;
	}

	/// <summary>
	/// Ends an untrain press. A tap removes one unit and reports a count of 1. A hold adds one to
	/// the count and removes one more unit, then the cancellation is sent with the total.
	/// </summary>
	private void UntrainUnitButtonReleased(UIUntrainUnitButton untrainUnitButton)
	{
		if(untrainUnitButtonPressed)
		{		
			if(buttonHeldTime < buttonHeldTimeMin)
			{
				unitChangeAmount = 1;
			}
			else
			{
				//Stop remove increment resulting from held button being releasing, cancel the addition to the user
				//Add to changeAmount to have correct number removed in the server call
				unitChangeAmount++;
			}
			
			bool needToCallServer = RemoveUnitFromQueue(currentUnitArchetype);

			if(needToCallServer == true)
			{
				Singleton<GameSystems>.Instance.StartCoroutine(CancelTraining());
			}
		}
		
		currentUnitArchetype = ActorManager.Archetype.UnitCount;
		untrainUnitButtonPressed = false;
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
	}
	//----------------------------
	IEnumerator StartTraining(int oreAmount = 0)
	{
		if(unitChangeAmount>0)
		{
			//Do Server Query
			Web web = new Web();
			Singleton<GameSystems>.Instance.StartCoroutine(web.UnitStartTraining((int)currentUnitArchetype, buildingBarracks.gridCellIndex, unitChangeAmount, oreAmount));
			
			//Call sound effect for button press
			AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
			
			while(!web.queryReady)
			{
				yield return null;
			}
			
			NotificationManager.Instance.CancelLocalNotifications();
			BuildingManager.Instance.AddUnitTrainingCompleteNotificationMessage();
		}
	}
	
	/// <summary>
	/// Sends unitChangeAmount units of currentUnitArchetype as cancelled training. Once the reply
	/// arrives, it copies any returned unit data into the player data and redraws the counters.
	/// </summary>
	IEnumerator CancelTraining()
	{		
		if(unitChangeAmount>0)
		{
			//Do Server Query
			Web web = new Web();
			Singleton<GameSystems>.Instance.StartCoroutine(web.UnitCancelTraining((int)currentUnitArchetype, buildingBarracks.gridCellIndex, unitChangeAmount));
			
			
			//Call sound effect for button press
			AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
			
			while(!web.queryReady)
			{
				yield return null;
			}
			
			if(null != web.json)
			{
				Web.ParseJSONUnitData(Singleton<GameSystems>.Instance.playerData.aUnitData, web.json["value"]);
			}
			
			UpdateUnitsTrainedText();
			UpdateUnitCapacityText();
			UpdateUnitTrainingText();
			UpdateFinishNowText();
		}
	}
	//----------------------
	//Update leds and numeric values
	private void UpdateUnitCapacityText()
	{		
		// Shows the barracks capacity in use against the total capacity, for example "(12/20)".
		int totalBarracksCapacityInUse = buildingBarracks.GetCurrentBarracksCapacityInUse();
		tk2dTextMesh unitCapacityTextMesh = unitCapacityText.GetComponent<tk2dTextMesh>();
		unitCapacityTextMesh.text = string.Format("({0}/{1})", totalBarracksCapacityInUse, unitCapacity);
		unitCapacityTextMesh.Commit();
	}
	//--------------
	private void UpdateUnitTrainingText()
	{
		BuildingManager	buildingManager = BuildingManager.Instance;
		
		// Free slots are the total unit capacity minus the capacity used by units in training, and
		// the text turns red at zero or below.
		int unitSlotsFree = buildingManager.GetTotalUnitCapacity() - buildingManager.GetCurrentUnitInTrainingCapacity();
		tk2dTextMesh unitCapacityTextMesh = slotsFreeText.GetComponent<tk2dTextMesh>();
		unitCapacityTextMesh.text = string.Format(LocalisationManager.Instance.GetString("unit_info_slots_free"), unitSlotsFree );
		
		if( unitSlotsFree > 0 )
		{
			unitCapacityTextMesh.color = Color.white;			
		}
		else
		{
			unitCapacityTextMesh.color = Color.red;
		}
		
		unitCapacityTextMesh.Commit();
	}
	
	
	//--------------
	private void UpdateUnitsTrainedText()
	{
		int unitTrainedCountLabelQty = unitTrainedCountLabels.Length;
		
		for(int index = 0; index < unitTrainedCountLabelQty; index++)
		{
			tk2dTextMesh unitTrainedCountTextMesh = unitTrainedCountLabels[index].GetComponent<tk2dTextMesh>();
			unitTrainedCountTextMesh.text = string.Format("x{0}", buildingBarracks.GetUnitTrainedCount( ((ActorManager.Archetype)index) ));
			unitTrainedCountTextMesh.Commit();
		}
	}
	
	//----------------
	private void UpdateFinishNowText()
	{
		tk2dTextMesh oreAmountTextMesh = finishNowText.GetComponent<tk2dTextMesh>();
		// The "#,#" format adds group separators, so 12345 shows as "12,345", and a cost of 0
		// shows as empty text.
		oreAmountTextMesh.text = string.Format("{0:#,#}", GetAlienOreRequiredToFinishNow());
		oreAmountTextMesh.Commit();				
	}

	//-----------------
	void UnitTrainingCompleted(ActorManager.Archetype unitArchetype)
	{
		StructureController structure = StructureController.Instance;
		GameObject structureScreen = structure.GetCurrentScreen();
		ScreenConfirmOre screenConfirmOre = structureScreen.GetComponent<ScreenConfirmOre>();
		
		UpdateUnitCapacityText();
		UpdateUnitTrainingText();
		UpdateUnitsTrainedText();
		UpdateFinishNowText();
		
		//Update the text and finish the queue
		if(buildingBarracks.GetTrainingQueueCount() == 0)
		{
			RemoveUnitFromQueue(unitArchetype);
			
			if(screenConfirmOre)
			{
				structure.PopScreen();
			}
		}
		else
		{//Update the training training confirm text
			
			if(screenConfirmOre)
			{
				string message = LocalisationManager.Instance.GetString("confirm_ore_unit_training_complete_text");
				int oreRequiredToFinishNow = GetAlienOreRequiredToFinishNow();
				screenConfirmOre.UpdateMessageAndOreCost(string.Format(message, oreRequiredToFinishNow), oreRequiredToFinishNow);
			}
		}
	}

	//-------------------
	void UpdateUnitTrainingButtonStatus(int totalBarracksCapacityInUse)
	{
		int unitButtonQty = trainUnitButtons.Length;
		
		for(int unitIndex = 0; unitIndex < unitButtonQty; unitIndex++)
		{			
						
			int unitSize = buildingBarracks.GetUnitToTrainSize( (ActorManager.Archetype)unitIndex );

			trainUnitButtons[unitIndex].SetEnabled(totalBarracksCapacityInUse + unitSize > unitCapacity);
		} 
	}	
	
	/// <summary>
	/// Turns the remaining training time into ore, rounding up. For example, 90 seconds with a
	/// multiplier of 1 is 1.5 minutes, and at 3 ore a minute that gives 4.5, so 5 ore.
	/// </summary>
	private int GetAlienOreRequiredToFinishNow()
	{		
		float secondsRequired = buildingBarracks.GetTotalUnitTrainingTime();
		secondsRequired *= buildingBarracks.TrainingTimeMultiplier;
		int oreRequiredToFinishNow = Mathf.CeilToInt((secondsRequired / 60.0f) * Singleton<GameSystems>.Instance.orePerMinCost);
		
		return oreRequiredToFinishNow;
	}
	
	/// <summary>
	/// Shows the queue group only while the front slot has units, and always hides the info panel.
	/// </summary>
	void ShowUnitTrainingPanel()
	{
		if(buildingBarracks.GetCurrentUnitToTrainCount() > 0)
		{
			unitTrainingGroup.SetActive(true);
		}
		else
		{
			unitTrainingGroup.SetActive(false);
		}

		unitInfoPanel.SetActive(false);
	}
	
	/// <summary>
	/// Tapping the info button of the archetype already shown closes the panel. Any other archetype
	/// refreshes the panel and replaces the queue group with it.
	/// </summary>
	void ShowUnitInfoPanel(ActorManager.Archetype unitArchetype)
	{
		//Get the unit type of the info button
		UITrainUnitPanelInfo trainUnitInfoPanel = unitInfoPanel.GetComponent<UITrainUnitPanelInfo>();
		
		ActorManager.Archetype lastUnitArchetypeShowing = trainUnitInfoPanel.UnitArchetypeShowing;
		
		if(unitArchetype != lastUnitArchetypeShowing)
		{
			trainUnitInfoPanel.UpdatePanel(unitArchetype);			
			unitTrainingGroup.SetActive(false);
			unitInfoPanel.SetActive(true);
		}
		else
		{
			trainUnitInfoPanel.UnitArchetypeShowing = ActorManager.Archetype.UnitCount;
			ShowUnitTrainingPanel();
		}
	}

	//---------------
	void UnitInfoButtonClicked(UITrainUnitInfoButton uiTrainUnitInfoButton)
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
		
		ShowUnitInfoPanel(uiTrainUnitInfoButton.unitArchetype);
	}
	#endregion
}
