/*
 * Drives the metal shop screen, which sells metal in four tiers that each top stock up to a
 * quarter step of total metal storage capacity. Enable fills tier state and ore prices from
 * current metal, then attaches touch handlers that Disable later detaches. Tapping a tier still
 * above current stock opens the ore confirm screen and records the tier in purchaseMetalId, and
 * PurchaseMetalCallback uses that id with oreCosts from Enable to charge ore and set metal. Update
 * and the press handler share onDownPosition and movedCursor so a drag is not counted as a tap.
 */
using UnityEngine;
using BuildingSelectionUI = UIBuildingSelectedHUD;

public class ScreenShopMetal : StructureScreen {

	public GameObject btnExit;
	public GameObject btnBack;
	
	/// <summary>
	/// Tier buttons: index i fills to (i+1)*25 percent, and the event loops walk activeItems.Length
	/// entries, so four are needed.
	/// </summary>
	public GameObject[] metals;
	
	/// <summary>
	/// False marks a tier at or below current metal, greyed and refused; recomputed on every
	/// Enable.
	/// </summary>
	private bool[] activeItems = new bool[4];
	/// <summary>
	/// Tier prices from the last Enable, which the confirm callback charges later.
	/// </summary>
	private int[] oreCosts = new int[4];

	private Vector3 onDownPosition;
	private bool movedCursor;

	/// <summary>
	/// Tier of the last tap, read when the confirm screen calls back.
	/// </summary>
	private int purchaseMetalId = 0;

	/// <summary>
	/// A press becomes a drag once the cursor moves over 5 pixels from its start, and stays so
	/// until the next press.
	/// </summary>
	void Update(){
		if (movedCursor == false) {
			Vector3 position = Input.mousePosition;
			if (Vector3.Distance(position, onDownPosition) > 5.0f) {
				movedCursor = true;
			}
		}
	}
	
	private void InitialiseEvents(){
		btnExit.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
		btnExit.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
		btnExit.GetComponent<tk2dUIItem>().OnClick += BtnExit_OnClick;
		
		btnBack.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
		btnBack.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
		btnBack.GetComponent<tk2dUIItem>().OnClick += BtnBack_OnClick;
		
		// OnClickUIItem passes the tapped button, which the release handler needs to find the
		// tier.
		for (int i = 0; i < activeItems.Length; i++){
			metals[i].GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
			metals[i].GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
			metals[i].GetComponent<tk2dUIItem>().OnClickUIItem += Item_OnReleaseUIItem;
			
			UIShopButton shopButton = metals[i].GetComponent<UIShopButton>();
			if (shopButton){
				shopButton.Enable();
			}
		}
	}
	
	private void FinaliseEvents(){
		btnExit.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
		btnExit.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
		btnExit.GetComponent<tk2dUIItem>().OnClick -= BtnExit_OnClick;
		
		btnBack.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
		btnBack.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
		btnBack.GetComponent<tk2dUIItem>().OnClick -= BtnBack_OnClick;
		
		// Detaches what InitialiseEvents attached; a second Enable without Disable would attach
		// handlers twice.
		for (int i = 0; i < activeItems.Length; i++){
			UIShopButton shopButton = metals[i].GetComponent<UIShopButton>();
			if (shopButton){
				shopButton.Disable();
			}
			
			metals[i].GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
			metals[i].GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
			metals[i].GetComponent<tk2dUIItem>().OnClickUIItem -= Item_OnReleaseUIItem;
		}
	}
	
	/// <summary>
	/// State before events, so no tap reads stale activeItems or oreCosts.
	/// </summary>
	public override void Enable(){
		InitialiseElements();
		InitialiseEvents();
	}
	
	public override void Disable(){
		FinaliseEvents();
	}
	
	/// <summary>
	/// With capacity 2000 and 1600 metal, percent is 80 and numActive 3: tiers 0 to 2 are greyed at
	/// cost 0 and only tier 3 (100%) is priced.
	/// </summary>
	private void InitialiseElements(){
		GameSystems gameSystems = GameSystems.Instance;
		PlayerData playerData = gameSystems.playerData;
		
		// get the current metal
		int stockCurrent = playerData.metal;
		// get the capacity
		int totalCapacity = BuildingManager.Instance.GetTotalMetalCapacity();
		// calculate the percentage
		float percent = (((float)stockCurrent)/((float)totalCapacity)) * 100.0f;
		int percentInt = (int)percent;
		
		int i;
		int numActive = 0;
		
		if (percentInt >= 100){
			numActive = 4;
		}else if (percentInt >= 75){
			numActive = 3;
		}else if (percentInt >= 50){
			numActive = 2;
		}else if (percentInt >= 25){
			numActive = 1;
		}
		
		// Cleared first so a drop in stock since the last Enable makes tiers buyable again.
		for (i = 0; i < activeItems.Length; i++){
			activeItems[i] = true;
		}
		
		for (i = 0; i < numActive; i++){
			UIShader.Enable(metals[i], "Torus/Monochrome");
			
			Transform purch = metals[i].transform.FindChild("PurchasePanel");
			for (int j = 0; j < purch.childCount; j++){
				GameObject o = purch.GetChild(j).gameObject;
				switch (o.name){
				case "Cost":
					tk2dTextMesh costLabel = o.GetComponent<tk2dTextMesh>();
					costLabel.text = "0";
					costLabel.Commit();
					break;
				}
			}
			
			activeItems[i] = false;
		}
		
		// Continues from numActive, covering only tiers above current stock.
		for (; i < metals.Length; i++){
			UIShader.Disable(metals[i], "Torus/Monochrome");
			
			Transform purch = metals[i].transform.FindChild("PurchasePanel");
			for (int j = 0; j < purch.childCount; j++){
				GameObject o = purch.GetChild(j).gameObject;
				switch (o.name){
				case "Cost":
					float oreCostPerMinute = gameSystems.orePerMinCost;
					float metalPerMinute = BuildingManager.Instance.GetTotalMetalPerMinute();
					
					// For the example with 40 metal per minute and orePerMinCost 3, tier 3 gives
					// (100-80)/100 = 0.2, 400 metal, 10 minutes, 30 ore, with any fraction rounded
					// up.
					int itemPercentage = (i+1)*25;
					float diffPercentage = (itemPercentage-percent)/100.0f;
					float chunkSize = diffPercentage*totalCapacity;
					float timeItTakes = chunkSize/metalPerMinute;
					int costInOre = Mathf.CeilToInt(timeItTakes * oreCostPerMinute);
					oreCosts[i] = costInOre;			
					
					tk2dTextMesh costLabel = o.GetComponent<tk2dTextMesh>();
					costLabel.text = string.Format("{0:#,0}", costInOre);
					// Red marks an unaffordable price but does not block the tap; ore is rechecked
					// on confirm.
					if (playerData.ore < costInOre){
						costLabel.color = Color.red;
					}else{
						costLabel.color = Color.white;
					}
					costLabel.Commit();
					break;
				}
			}
		}
	}
	
	private void BtnExit_OnClick(){
		StructureController.Instance.PopToHUD();
		
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
	}
	
	private void BtnBack_OnClick(){
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Back, Vector3.zero);
		StructureController.Instance.PopScreen();
	}
	
	/// <summary>
	/// Exit and Back leave the search with i equal to metals.Length and get plain brighten; tiers
	/// get the shader matching their greyed state.
	/// </summary>
	private void Item_OnDownUIItem(tk2dUIItem uiItem){
		onDownPosition = Input.mousePosition;
		movedCursor = false;
		
		int i;
		for (i = 0; i < metals.Length; i++){
			if (uiItem.gameObject == metals[i]){
				break;
			}
		}
		
		if (i < metals.Length){
			if (activeItems[i] == true){
				UIShader.Enable(uiItem.gameObject, "Torus/Brighten");
			} else {
				UIShader.Enable(uiItem.gameObject, "Torus/BrightenMonochrome");
			}
		} else {
			UIShader.Enable(uiItem.gameObject, "Torus/Brighten");
		}
	}
	
	private void Item_OnUpUIItem(tk2dUIItem uiItem){		
		int i;
		for (i = 0; i < metals.Length; i++){
			if (uiItem.gameObject == metals[i]){
				break;
			}
		}
		
		if (i < metals.Length){
			if (activeItems[i] == true){
				UIShader.Disable(uiItem.gameObject, "Torus/Brighten");
			} else {
				// A greyed tier regains plain monochrome when released.
				UIShader.Disable(uiItem.gameObject, "Torus/BrightenMonochrome");
				UIShader.Enable(uiItem.gameObject, "Torus/Monochrome");
			}
		} else {
			UIShader.Disable(uiItem.gameObject, "Torus/Brighten");
		}
	}
	
	private void Item_OnReleaseUIItem(tk2dUIItem uiItem){
		if (movedCursor == true){
			return;
		}
		
		UIShopButton shopButton = uiItem.GetComponent<UIShopButton>();
		if (shopButton){
			// An open info panel is closed and the tap ends there.
			if (shopButton.InfoPanelVisible){
				shopButton.HideInfoPanel();
				return;
			}
		}
		
		for (int i = 0; i < metals.Length; i++){
			GameObject o = metals[i];
			if (o != null && o == uiItem.gameObject){
				if (activeItems[i] == false){
					StructureController.Instance.PushErrorMessage(LocalisationManager.Instance.GetString("ShopStoragesFull"), false);
				}else{
					// Push confirm screen up
					StructureController.Instance.PushScreen(ScreenConfirmOre.screenName);
					GameObject screen = StructureController.Instance.GetCurrentScreen();
					ScreenConfirmOre screenConfirm = screen.GetComponent<ScreenConfirmOre>();
					screenConfirm.InitialiseElements("PURCHASE METAL", "Are you sure you wish to purchase " + LocalisationManager.Instance.GetString(shopButton.shopButtonTitleStringID) + "?", oreCosts[i], new ScreenConfirmOre.OnConfirmCallback(PurchaseMetalCallback));
					// Kept for PurchaseMetalCallback, called only on confirm.
					purchaseMetalId = i;
				}
				return;
			}
		}
	}
	
	/// <summary>
	/// Closes the confirm screen, turns purchaseMetalId 0 to 3 into 25 to 100 percent, and opens
	/// the enter-shop screen instead if ore is below the stored price.
	/// </summary>
	private void PurchaseMetalCallback(){
		GameSystems gameSystems = GameSystems.Instance;
		PlayerData playerData = gameSystems.playerData;
		
		int percent = 0;

		StructureController.Instance.PopScreen();
		
		switch (purchaseMetalId){
		case 0:
			percent = 25;
			break;
		case 1:
			percent = 50;
			break;
		case 2:
			percent = 75;
			break;
		case 3:
			percent = 100;
			break;
		}

		int oldMetal = playerData.metal;

		if (playerData.ore < oreCosts[purchaseMetalId]){
			StructureController.Instance.PushScreen(ScreenConfirmEnterShop.screenName);
		}else{
			int totalCapacity = BuildingManager.Instance.GetTotalMetalCapacity();
			
			Web w = new Web ();
			// Server call runs as a coroutine on GameSystems while local data is updated
			// immediately.
			gameSystems.StartCoroutine(w.BuyResource (1, percent));
			
			// Metal is replaced by the tier level: capacity 2000 at 100 percent gives 2000, not
			// 1600 plus more.
			playerData.metal = (int)((percent/100.0f) * totalCapacity);
			playerData.ore -= oreCosts[purchaseMetalId];
			
			StructureController.Instance.PopToHUD();
			
			AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
			
			gameSystems.uiHud.Refresh();
			BuildingSelectionUI.Instance.UpdateBuildingSelection();
			
			GoalManager.Instance.IncrementGoal("GOALD_ORE4", 1);
			
			FSDebug.Log("Success: Metal stores are now at " + percent.ToString() + "% capacity");

			// Reports the metal actually gained, such as 2000 - 1600 = 400, with the ore paid.
			int amount = playerData.metal - oldMetal;
			string itemId = percent.ToString() + " % Metal Storage";
			int currentAmount = oreCosts[purchaseMetalId];
			BusinessAnalyticsManager.Instance.SendVirtualItemEvent("purchase", amount, itemId, GameSystems.Instance.GetUserIdString() + " metal shop", 0, 0, currentAmount);
		}
	}
}
