/*
 * Runs one resource row (ore, food or metal) of the global conflict donation screen. The row keeps
 * selectedTier as the next tier to donate, normally one past the level stored in PlayerData. It
 * shows that tier's amount, a progress bar and a donate button, and the button is hidden once
 * selectedTier reaches the tier count. Pressing donate takes one of three paths: it pays ore
 * through a confirmation screen, donates food or metal straight from stock, or offers to cover a
 * food or metal shortfall with ore. On every path, if the conflict is in its preparation stage,
 * the row stores the new level, sends it to the server, charges the player and advances to the
 * next tier.
 */
using UnityEngine;
using FallingSkies.Constants;

public class UIDonateResourceType : MonoBehaviour {
	/// <summary>
	/// Used both to index the player's contribution levels and to build the icon sprite name.
	/// </summary>
	public ResourceType donationResourceType;
	public GameObject resourceIcon;
	public GameObject resourceIconSmall;
	public GameObject btnInfo;
	public GameObject btnDonate;
	public GameObject textDonationTierAmount;
	public GameObject textHighestDonatedAmount;
	public GameObject ProgressBar;

	/// <summary>
	/// The next tier to donate. IncreaseDonationTier keeps it between the stored contribution level
	/// and MaxTier, and a value of MaxTier means no tier is left.
	/// </summary>
	private int selectedTier;
	/// <summary>
	/// The tier count, taken from the food/metal tier table for every resource type, ore included.
	/// </summary>
	private int MaxTier;
	/// <summary>
	/// The ore needed to cover a food or metal shortfall. BtnDonate_OnClick sets it, to 0 when
	/// stock is enough, and SpendOreToDonateResources and DonateResources read it later.
	/// </summary>
	private int oreCost;

	/// <summary>
	/// The info handler supplied by the caller; FinaliseEvents needs this same reference to
	/// unsubscribe it.
	/// </summary>
	private System.Action<tk2dUIItem> btnInfoOnClick;

	public void UpdateValues() {
		PlayerData playerData = Singleton<GameSystems>.Instance.playerData;
		// Reset to the stored level so that IncreaseDonationTier moves the selection exactly one
		// past it.
		selectedTier = playerData.aGlobalContributionLevel[(int)donationResourceType] ;
		IncreaseDonationTier ();
		UpdateDonationDisplay ();
	}

	private void UpdateDonationDisplay() {
		PlayerData playerData = Singleton<GameSystems>.Instance.playerData;
		int currentMaxTier = ( playerData.aGlobalContributionLevel[(int)donationResourceType] );

		if (ProgressBar) {
			tk2dUIProgressBar progressBar = ProgressBar.GetComponent<tk2dUIProgressBar>();
			// Progress is the stored level divided by the highest level, MaxTier - 1; with 5 tiers
			// and level 2, the bar reads 0.5 and the text reads 2 / 4.
			progressBar.Value = (float) currentMaxTier / (MaxTier - 1);
		}

		if (textHighestDonatedAmount) {
			tk2dTextMesh textHighestDonated = textHighestDonatedAmount.GetComponent<tk2dTextMesh> ();
			textHighestDonated.text = string.Format("{0} / {1}", currentMaxTier, MaxTier - 1);
			textHighestDonated.Commit();
		}

		EnableButton ();
	}

	private void EnableButton() {
		// The button stays visible until selectedTier reaches MaxTier, the ceiling of the clamp in
		// IncreaseDonationTier.
		bool enableButton = (selectedTier < MaxTier);
		
		btnDonate.SetActive (enableButton);
	}

	public void InitialiseEvents() {
		if (btnDonate) {
			tk2dUIItem donateItem = btnDonate.GetComponent<tk2dUIItem> ();
			donateItem.OnClick += BtnDonate_OnClick;
			donateItem.OnUpUIItem += Item_OnUpUIItem;
			donateItem.OnDownUIItem += Item_OnDownUIItem;
		}

		if (btnInfo) {
			tk2dUIItem infoItem = btnInfo.GetComponent<tk2dUIItem> ();
			// The info button uses OnClickUIItem, which passes the item, to match the type of the
			// stored handler.
			infoItem.OnClickUIItem += btnInfoOnClick;
			infoItem.OnUpUIItem += Item_OnUpUIItem;
			infoItem.OnDownUIItem += Item_OnDownUIItem;
		}
	}

	public void FinaliseEvents() {
		if(btnDonate) {
			tk2dUIItem donateItem = btnDonate.GetComponent<tk2dUIItem>();
			donateItem.OnClick -= BtnDonate_OnClick;
			donateItem.OnUpUIItem -= Item_OnUpUIItem;
			donateItem.OnDownUIItem -= Item_OnDownUIItem;
		}

		if (btnInfo) {
			tk2dUIItem infoItem = btnInfo.GetComponent<tk2dUIItem>();
			infoItem.OnClickUIItem -= btnInfoOnClick;
			infoItem.OnUpUIItem -= Item_OnUpUIItem;
			infoItem.OnDownUIItem -= Item_OnDownUIItem;
		}
	}

	/// <summary>
	/// Sets MaxTier, which the tier clamp and the display depend on, then subscribes events. Pair
	/// each call with Finalise, because a second Initialise on its own would add the handlers
	/// twice.
	/// </summary>
	public void Initialise(System.Action<tk2dUIItem> InfoButtonOnClickEvent) {
		MaxTier = Singleton<GameSystems>.Instance.gameData.GCfoodMetalDonationTiers.Length;

		PlayerData playerData = Singleton<GameSystems>.Instance.playerData;
		btnInfoOnClick = InfoButtonOnClickEvent;

		selectedTier = playerData.aGlobalContributionLevel[(int)donationResourceType];
		IncreaseDonationTier ();

		tk2dSprite sprite;
		// The sprite name embeds the enum name, so ResourceType.Ore gives UI_IconGeneric_Ore_01;
		// both icons use it.
		string spriteName = string.Format ("UI_IconGeneric_{0}_01", donationResourceType.ToString ());

		sprite = resourceIcon.GetComponent<tk2dSprite> ();
		sprite.SetSprite (spriteName);
	
		sprite = resourceIconSmall.GetComponent<tk2dSprite> ();
		sprite.SetSprite (spriteName);

		InitialiseEvents ();
		UpdateDonationDisplay ();
	}

	public void Finalise() {
		FinaliseEvents ();
	}

	/// <summary>
	/// Confirm-screen callback for ore donations; the ore balance was checked in BtnDonate_OnClick
	/// before that screen was pushed.
	/// </summary>
	public void DonateOre() {
		StructureController structController = StructureController.Instance;
		GameSystems gameSystems = Singleton<GameSystems>.Instance;
		PlayerData playerData = gameSystems.playerData;

		// Popping the confirm screen first makes the global conflict screen current, so its
		// preparation flag can be read.
		structController.PopScreen ();
		GameObject currentScreen = structController.GetCurrentScreen ();
		ScreenGlobalConflict screenGlobalConflict = currentScreen.GetComponentInChildren<ScreenGlobalConflict> ();

		if (screenGlobalConflict.isPreparationStage) {
			Web web = new Web ();
			// We send 0 for the food/metal tiers because we want a ore only update and the server will simply not update those fields
			StartCoroutine (web.ConflictUpdateContribution (0, 0, selectedTier, 0));
			
			// The ore charged comes from GCOreDonationTierCost, while the amount shown on the row
			// came from GCOreDonationTiers.
			int totalCost = gameSystems.gameData.GCOreDonationTierCost [selectedTier];
			playerData.ore -= totalCost;
			AchievementManager.Instance.IncrementAchievement ("ACH_MISC1", totalCost);

			//Update values
			playerData.aGlobalContributionLevel[(int)donationResourceType] = selectedTier;
			// The new level is stored before this call so that the clamp floor and the display
			// both see it; the selection then moves on to the next tier.
			IncreaseDonationTier ();
			UpdateDonationDisplay();
			
			gameSystems.uiHud.Refresh ();
		} else {
			structController.PushErrorMessage(LocalisationManager.Instance.GetString("GC_Donate_Error_Msg"), false);
		}
	}

	/// <summary>
	/// Confirm-screen callback for covering a food or metal shortfall with ore.
	/// </summary>
	private void SpendOreToDonateResources() {
		GameSystems gameSystems = Singleton<GameSystems>.Instance;
		StructureController structController = StructureController.Instance;
		BuildingManager buildingManager = BuildingManager.Instance;

		structController.PopScreen ();

		int totalCost = gameSystems.gameData.GCfoodMetalTierCost [selectedTier];
		// Storage capacity is checked against the whole tier cost, not just the shortfall.
		int totalResourceCapacity = (donationResourceType == ResourceType.Food) ? buildingManager.GetTotalFoodCapacity () : buildingManager.GetTotalMetalCapacity ();

		// Make sure there is enough space
		if (totalCost <= totalResourceCapacity) {
			// Make sure there is enough ore
			if (gameSystems.playerData.ore >= oreCost) {
				gameSystems.uiHud.Refresh ();
				// oreCost was fixed when the confirm screen opened, and DonateResources charges
				// it.
				DonateResources();
			} else {
				// With too little ore, the screen stack is cleared back to the HUD before the
				// shop-entry screen is pushed.
				structController.PopToHUD ();
				structController.PushScreen (ScreenConfirmEnterShop.screenName);
			}
		} else {
			LocalisationManager locManager = LocalisationManager.Instance;
			string baseString = locManager.GetString ("error_storagesfull");
			
			// Stays Unknown for any resource type other than food or metal.
			string storageBuildingName = "Unknown";
			if(donationResourceType == ResourceType.Food) {
				storageBuildingName = locManager.GetString("building_type_"+BuildingManager.BuildingType.FoodStore);
			} else if(donationResourceType == ResourceType.Metal) {
				storageBuildingName = locManager.GetString("building_type_"+BuildingManager.BuildingType.MetalStore);
			}

			// The storage-full template takes the localised store building name as its first
			// argument.
			structController.PushErrorMessage(string.Format (baseString, storageBuildingName), false);
		}
	}

	/// <summary>
	/// Reached either directly from BtnDonate_OnClick, where no confirm screen was pushed, or from
	/// SpendOreToDonateResources after it popped one, so in both cases the current screen is the
	/// conflict screen.
	/// </summary>
	private void DonateResources() {
		StructureController structController = StructureController.Instance;
		GameSystems gameSystems = Singleton<GameSystems>.Instance;
		PlayerData playerData = gameSystems.playerData;
		GameData gameData = gameSystems.gameData;

		GameObject currentScreen = structController.GetCurrentScreen ();
		ScreenGlobalConflict screenGlobalConflict = currentScreen.GetComponentInChildren<ScreenGlobalConflict> ();

		if (screenGlobalConflict.isPreparationStage) {
			// Only the donated resource carries the selected tier; the other resource is sent as
			// 0.
			int foodTier = (donationResourceType == ResourceType.Food) ? selectedTier : 0;
			int metalTier = (donationResourceType == ResourceType.Metal) ? selectedTier : 0;
			
			//Update values
			playerData.aGlobalContributionLevel[(int)donationResourceType] = selectedTier;
			
			Web web = new Web ();
			// The server receives the food and metal tiers and the ore spent to cover any
			// shortfall.
			StartCoroutine (web.ConflictUpdateContribution (foodTier, metalTier, 0, oreCost));
			
			// foodTier and metalTier were captured before this call advances selectedTier, so the
			// deductions below still use the donated tier.
			IncreaseDonationTier ();
			UpdateDonationDisplay ();
			
			// Remove the amount of metal/food donated respectively
			playerData.food -= Mathf.Min(gameData.GCfoodMetalTierCost [foodTier], playerData.food);
			playerData.metal -= Mathf.Min(gameData.GCfoodMetalTierCost [metalTier], playerData.metal);
			playerData.ore -= oreCost;
			gameSystems.uiHud.Refresh ();
		} else {
			structController.PushErrorMessage(LocalisationManager.Instance.GetString("GC_Donate_Error_Msg"), false);
		}
	}

	private void BtnDonate_OnClick() {
		AudioManager.Instance.PlayOnceOff (AudioManager.Sounds.Click, Vector3.zero);

		GameSystems gameSystems = Singleton<GameSystems>.Instance;
		PlayerData playerData = gameSystems.playerData;
		StructureController structController = StructureController.Instance;
		LocalisationManager locManager = LocalisationManager.Instance;

		// At MaxTier every tier has been donated, and the click does nothing.
		if (selectedTier < MaxTier) {
			switch (donationResourceType) {
			case ResourceType.Ore:
				int totalCost = gameSystems.gameData.GCOreDonationTierCost [selectedTier];
				// Ore is checked up front; without enough, the shop-entry screen opens instead of
				// the confirmation.
				if (playerData.ore >= totalCost) {

					structController.PushScreen (ScreenConfirmOre.screenName);
					GameObject currentScreen = structController.GetCurrentScreen ();
					string header = locManager.GetString ("GC_Button_Donate");
					string description = locManager.GetString ("GC_Button_Donate_Confirm");

					ScreenConfirmOre screenConfirmOre = currentScreen.GetComponent<ScreenConfirmOre> ();
					// The description template receives the ore cost, and DonateOre runs only on
					// confirmation.
					screenConfirmOre.InitialiseElements (header, string.Format (description, totalCost), totalCost, DonateOre);
				} else {
					structController.PushScreen (ScreenConfirmEnterShop.screenName);
				}
				break;
			case ResourceType.Food:
			case ResourceType.Metal:
				int totalRequirement = gameSystems.gameData.GCfoodMetalTierCost [selectedTier];
				int currentResources = (donationResourceType == ResourceType.Food) ? playerData.food : playerData.metal;
				bool hasEnoughResources = (currentResources >= totalRequirement);
				
				if (hasEnoughResources) {
					// Player has enough food/metal in store
					oreCost = 0;
					// No ore is needed, so the donation happens without a confirmation screen.
					DonateResources ();
				} else {
					// Work out food/metal shortfall
					int storeShortfall =  totalRequirement - currentResources;
					
					// Calculate the ore cost to produce the food/metal shortfall
					float producedAmount = (donationResourceType == ResourceType.Food) ? BuildingManager.Instance.GetTotalFoodPerMinute () : BuildingManager.Instance.GetTotalMetalPerMinute ();
					// storeShortfall is an int divided by a float, so the division is done in
					// floating point.
					float productionTimeInMins = storeShortfall / producedAmount;
					// The result is rounded up to whole ore. A 2,000 shortfall at 400 per minute
					// takes 5 minutes, which costs 10 ore at 2 ore per minute; a result of 5.2
					// would become 6.
					oreCost = Mathf.CeilToInt (productionTimeInMins * Singleton<GameSystems>.Instance.orePerMinCost);
					
					// Present confirmation dialog
					structController.PushScreen (ScreenConfirmOre.screenName);
					GameObject currentScreen = structController.GetCurrentScreen ();
					ScreenConfirmOre screenConfirmOre = currentScreen.GetComponent<ScreenConfirmOre> ();
					string resource = donationResourceType.ToString ().ToUpper ();
					string headerBase = locManager.GetString ("confirm_ore_purchase_resource_shortfall_title");
					string descriptionBase = locManager.GetString ("confirm_ore_purchase_resource_shortfall_text");
					
					// The header gets the upper-case resource name, and the description gets the
					// shortfall and the lower-case name. Confirming calls
					// SpendOreToDonateResources, which checks capacity and ore again.
					screenConfirmOre.InitialiseElements (string.Format (headerBase, resource), string.Format (descriptionBase, storeShortfall, resource.ToLower ()), oreCost, SpendOreToDonateResources);										
				}
				break;
			}
		}
	}

	public void IncreaseDonationTier() {
		GameSystems gameSystems = Singleton<GameSystems> .Instance;
		PlayerData playerData = gameSystems.playerData;
		GameData gameData = gameSystems.gameData;
		
		// The target is one past the current selection.
		int tierModifier = selectedTier + 1;
		
		//Clamp within range, min: the highest donated amount, max: the number of tiers
		tierModifier = Mathf.Clamp (tierModifier, playerData.aGlobalContributionLevel[(int)donationResourceType], MaxTier);

		// Example: with stored level 2 and MaxTier 5, a selectedTier of 2 becomes 3. At
		// selectedTier 5 the clamp returns 5, so nothing changes and the text is left as it is.
		if (tierModifier != selectedTier) {
			selectedTier = tierModifier;
			
			int totalCost = 0;
			// At MaxTier there is no next tier, so the row shows 0.
			if (selectedTier < MaxTier) {
				// The shown amount comes from GCOreDonationTiers or GCfoodMetalDonationTiers,
				// which are separate from the cost tables charged on donation.
				totalCost = (donationResourceType == ResourceType.Ore) ? gameData.GCOreDonationTiers [selectedTier] : gameData.GCfoodMetalDonationTiers [selectedTier];
			}
			
			if (textDonationTierAmount) {
				tk2dTextMesh textDonationTier = textDonationTierAmount.GetComponent<tk2dTextMesh> ();
				textDonationTier.text = string.Format ("{0:#,0}", totalCost);
				textDonationTier.Commit ();
			}
		}
	}

	/// <summary>
	/// Brightens the pressed button, using the monochrome variant when the button is already drawn
	/// monochrome.
	/// </summary>
	private void Item_OnDownUIItem (tk2dUIItem uiItem)
	{
		if (UIShader.IsActiveShader (uiItem.gameObject, "Torus/Monochrome")) {
			UIShader.Enable (uiItem.gameObject, "Torus/BrightenMonochrome");
		} else {
			UIShader.Enable (uiItem.gameObject, "Torus/Brighten");
		}
	}
	
	/// <summary>
	/// Undoes the press effect: the monochrome brighten goes back to plain monochrome, and
	/// otherwise the brighten shader is removed.
	/// </summary>
	private void Item_OnUpUIItem (tk2dUIItem uiItem)
	{
		if (UIShader.IsActiveShader (uiItem.gameObject, "Torus/BrightenMonochrome")) {
			UIShader.Enable (uiItem.gameObject, "Torus/Monochrome");
		} else {
			UIShader.Disable (uiItem.gameObject, "Torus/Brighten");
		}
	}
}
