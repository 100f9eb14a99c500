/*
 * Runs the shop screen that sells building types and engineers. Enable subscribes press, lift and
 * release handlers to every button and then fills costs, limits and tints from current player
 * data; Disable unsubscribes them and resets the tints. Press and lift handlers swap shader
 * variants to show the pressed and resting looks. Release handlers act only if the pointer stayed
 * within 5 pixels of the press point, which Update tracks, so dragging to scroll never buys
 * anything. A building release closes to the HUD and spawns a held building, while an engineer
 * release opens an ore confirmation whose callback pays for the engineer and updates the other
 * game systems.
 */
using UnityEngine;

public class ScreenShopBuilding : StructureScreen
{
  /// <summary>
  /// Public static name, in the same pattern as ScreenConfirmOre.screenName and
  /// ScreenConfirmEnterShop.screenName, which are passed to StructureController.PushScreen below.
  /// </summary>
  public static string screenName = "ScreenShopBuilding";
  public GameObject btnExit;
  public GameObject btnBack;

  /// <summary>
  /// Slot i is cast to BuildingManager.BuildingType throughout, so slot order must follow that
  /// enum; setup, teardown and the release lookup skip null slots.
  /// </summary>
  public GameObject[] buildings;
  public GameObject btnEngineer;
  // Track up/down events, for when scrolling instead of clicking
  private Vector3 onDownPosition;
  // Has the pointer moved between down and up - means we're scrolling
  private bool movedCursor = false;

  /// <summary>
  /// Written from the building's upgrade resource type in InitialiseElements and on purchase; it is
  /// read only by the cost label code, where any type other than Food is compared against the
  /// player's metal.
  /// </summary>
  private BuildingManager.BuildingUpgradeResourceType buildingCostType;
  /// <summary>
  /// Set on release just before PurchaseBuilding, which reads it to choose the building type and
  /// size, so it must be assigned before that call.
  /// </summary>
  private BuildingManager.BuildingType buildingToPurchaseType;

    /// <summary>
    /// One-shot flag: SetNextBuildLocation sets it, and PurchaseBuilding clears it after using
    /// buildLocationOverride once.
    /// </summary>
    public bool bOverrideBuildLocation { get; set; }
    public GridManager.GridCoord buildLocationOverride { get; set; }
    
  /// <summary>
  /// Latches movedCursor once the pointer drifts more than 5 pixels from the press point; for
  /// example, a press at (100,100) and a pointer at (104,103) is exactly 5 and still counts as a
  /// tap, while (104,104), about 5.66 away, counts as a scroll until the next press resets it.
  /// </summary>
  void Update()
  {
    if (!movedCursor)
    {
      if (Vector3.Distance(Input.mousePosition, onDownPosition) > 5.0f)
      {
        movedCursor = true;
      }
    }
  }

  /// <summary>
  /// Exit and back buttons act on OnClick, while the engineer and building buttons act on
  /// OnReleaseUIItem so their handlers can check movedCursor; every button gets the down and up
  /// handlers for its pressed highlight.
  /// </summary>
  void InitialiseEvents()
  {
    btnExit.GetComponent<tk2dUIItem>().OnDownUIItem += new System.Action<tk2dUIItem>(Item_OnDownUIItem);
    btnExit.GetComponent<tk2dUIItem>().OnUpUIItem += new System.Action<tk2dUIItem>(Item_OnUpUIItem);
    btnExit.GetComponent<tk2dUIItem>().OnClick += new System.Action(BtnExit_OnClick);

    btnBack.GetComponent<tk2dUIItem>().OnDownUIItem += new System.Action<tk2dUIItem>(Item_OnDownUIItem);
    btnBack.GetComponent<tk2dUIItem>().OnUpUIItem += new System.Action<tk2dUIItem>(Item_OnUpUIItem);
    btnBack.GetComponent<tk2dUIItem>().OnClick += new System.Action(BtnBack_OnClick);

    btnEngineer.GetComponent<tk2dUIItem>().OnDownUIItem += new System.Action<tk2dUIItem>(Item_OnDownUIItem);
    btnEngineer.GetComponent<tk2dUIItem>().OnUpUIItem += new System.Action<tk2dUIItem>(Item_OnUpUIItem);
    btnEngineer.GetComponent<tk2dUIItem>().OnReleaseUIItem += new System.Action<tk2dUIItem>(BtnEngineer_OnReleaseUIItem);

    {
      // The braces scope this variable so the loop below can declare its own uiShopButton.
      UIShopButton uiShopButton = btnEngineer.GetComponent<UIShopButton>();
      if (uiShopButton)
      {
        uiShopButton.Enable();
      }
    }

    for (int i=0; i<buildings.Length; i++)
    {
      if (buildings[i] != null)
      {
        buildings[i].GetComponent<tk2dUIItem>().OnDownUIItem += new System.Action<tk2dUIItem>(Item_OnDownUIItem);
        buildings[i].GetComponent<tk2dUIItem>().OnUpUIItem += new System.Action<tk2dUIItem>(Item_OnUpUIItem);
        buildings[i].GetComponent<tk2dUIItem>().OnReleaseUIItem += new System.Action<tk2dUIItem>(Item_OnReleaseUIItem);

        UIShopButton uiShopButton = buildings[i].GetComponent<UIShopButton>();
        if (uiShopButton)
        {
          uiShopButton.Enable();
        }
      }
    }
  }

  /// <summary>
  /// Mirrors InitialiseEvents; removing a newly created delegate unsubscribes the earlier one
  /// because C# delegate equality compares the target and the method.
  /// </summary>
  void FinaliseEvents()
  {
    btnExit.GetComponent<tk2dUIItem>().OnDownUIItem -= new System.Action<tk2dUIItem>(Item_OnDownUIItem);
    btnExit.GetComponent<tk2dUIItem>().OnUpUIItem -= new System.Action<tk2dUIItem>(Item_OnUpUIItem);
    btnExit.GetComponent<tk2dUIItem>().OnClick -= new System.Action(BtnExit_OnClick);

    btnBack.GetComponent<tk2dUIItem>().OnDownUIItem -= new System.Action<tk2dUIItem>(Item_OnDownUIItem);
    btnBack.GetComponent<tk2dUIItem>().OnUpUIItem -= new System.Action<tk2dUIItem>(Item_OnUpUIItem);
    btnBack.GetComponent<tk2dUIItem>().OnClick -= new System.Action(BtnBack_OnClick);

    btnEngineer.GetComponent<tk2dUIItem>().OnDownUIItem -= new System.Action<tk2dUIItem>(Item_OnDownUIItem);
    btnEngineer.GetComponent<tk2dUIItem>().OnUpUIItem -= new System.Action<tk2dUIItem>(Item_OnUpUIItem);
    btnEngineer.GetComponent<tk2dUIItem>().OnReleaseUIItem -= new System.Action<tk2dUIItem>(BtnEngineer_OnReleaseUIItem);

    {
      UIShopButton uiShopButton = btnEngineer.GetComponent<UIShopButton>();
      if (uiShopButton)
      {
        uiShopButton.Disable();
      }
    }

    for (int i=0; i<buildings.Length; i++)
    {
      if (buildings[i] != null)
      {
        UIShopButton uiShopButton = buildings[i].GetComponent<UIShopButton>();
        if (uiShopButton)
        {
          uiShopButton.Disable();
        }

        buildings[i].GetComponent<tk2dUIItem>().OnDownUIItem -= new System.Action<tk2dUIItem>(Item_OnDownUIItem);
        buildings[i].GetComponent<tk2dUIItem>().OnUpUIItem -= new System.Action<tk2dUIItem>(Item_OnUpUIItem);
        buildings[i].GetComponent<tk2dUIItem>().OnReleaseUIItem -= new System.Action<tk2dUIItem>(Item_OnReleaseUIItem);
      }
    }
  }
  
  /// <summary>
  /// Handlers are attached first, then labels and tints are rebuilt, so each showing reflects the
  /// player's current resources and counts.
  /// </summary>
  public override void Enable()
  {
    InitialiseEvents();
    InitialiseElements();
  }

  /// <summary>
  /// After unsubscribing, the single-argument UIShader.Disable is called on each building and on
  /// the engineer button, the same call Item_OnUpUIItem uses to return a purchasable button to its
  /// normal look.
  /// </summary>
  public override void Disable()
  {
    FinaliseEvents();

    for (int i=0; i<buildings.Length; i++)
    {
      if (buildings[i] != null)
      {
        UIShader.Disable(buildings[i]);
      }
    }

    UIShader.Disable(btnEngineer);
  }
  
  void InitialiseElements()
  {
    BuildingManager buildingManager = BuildingManager.Instance;

    for (int i=0; i<buildings.Length; i++)
    {
      if (buildings[i] != null)
      {
        // Set colour
        PlayerData playerData = GameSystems.Instance.playerData;
        // The slot index doubles as the building type, which also indexes the buildingLimits table
        // below.
        BuildingManager.BuildingType buildingType = (BuildingManager.BuildingType)i;

        UIShader.CacheMaterials(buildings[i]);
        // Purchasable buttons have all three tint variants cleared; unavailable ones get only the
        // plain monochrome variant, which the press and lift handlers later swap for the brighter
        // one.
        if (buildingManager.CanBuildingBePurchased(buildingType))
        {
          UIShader.Disable(buildings[i], "Torus/Monochrome");
          UIShader.Disable(buildings[i], "Torus/BrightenMonochrome");
          UIShader.Disable(buildings[i], "Torus/Brighten");
        }
        else
        {
          UIShader.Enable(buildings[i], "Torus/Monochrome");
        }

        // Cost
        Transform purchasePanelTransform = buildings[i].transform.FindChild("PurchasePanel");

        // Only children named "Cost" and "Limits" are updated; any other child of PurchasePanel is
        // ignored.
        for (int j = 0; j < purchasePanelTransform.childCount; ++j)
        {
          GameObject child = purchasePanelTransform.GetChild(j).gameObject;

          switch (child.name)
          {
            case "Cost":
              {
                // The displayed price is the Level_1 cost; {0:#,0} adds digit grouping, so 1500
                // shows as "1,500" and 0 shows as "0".
                int cost = buildingManager.GetBuildingCost(buildingType, BuildingManager.BuildingLevel.Level_1);
                buildingCostType = buildingManager.GetBuildingUpgradeResourceType(buildingType);
                int playerCostResourceTypeAmount = buildingCostType == BuildingManager.BuildingUpgradeResourceType.Food ? playerData.food : playerData.metal;

                tk2dTextMesh textMesh = child.GetComponent<tk2dTextMesh>();
                textMesh.text = string.Format("{0:#,0}", cost);

                // Red marks a price the player can't afford yet; for example, cost 1,500 with 900
                // food turns the label red.
                if (playerCostResourceTypeAmount < cost)
                {
                  textMesh.color = Color.red;
                }
                else
                {
                  textMesh.color = Color.white;
                }

                textMesh.Commit();
              }
              break;

            case "Limits":
              {
                GameSystems gameSystems = GameSystems.Instance;
                int baseLvl = buildingManager.GetBaseCampLevel();
                // buildingLimits is indexed [building type, base camp level]; a limit of 0 hides
                // the label, and otherwise it reads built/limit, for example "2/3".
                int limit = gameSystems.gameData.buildingLimits[i, baseLvl];

                if (limit > 0)
                {
                  int built = buildingManager.GetPlayerBuildingListCount((BuildingManager.BuildingType)i);

                  tk2dTextMesh textMesh = child.GetComponent<tk2dTextMesh>();
                  textMesh.text = string.Format("{0}/{1}", built, limit);
                  textMesh.Commit();

                  child.SetActive(true);
                }
                else
                {
                  child.SetActive(false);
                }
              }
              break;
          }
        }
      }
    }

    if (btnEngineer != null)
    {
      GameData gameData = GameSystems.Instance.gameData;
      PlayerData playerData = GameSystems.Instance.playerData;

      // Set colour
      UIShader.CacheMaterials(btnEngineer);

      // Cost
      Transform purchasePanelTransform = btnEngineer.transform.FindChild("PurchasePanel");

      for (int j = 0; j < purchasePanelTransform.childCount; ++j)
      {
        GameObject child = purchasePanelTransform.GetChild(j).gameObject;

        switch (child.name)
        {
          case "Cost":
            {
              tk2dTextMesh textMesh = child.GetComponent<tk2dTextMesh>();

              // Engineer prices are indexed by the number already owned and clamped to the last
              // entry at the cap; for example, with maxEngineers 5 and 5 owned, engineerCosts[4]
              // is shown.
              int cost = playerData.engineers < gameData.maxEngineers ? GameSystems.Instance.gameData.engineerCosts[playerData.engineers] : GameSystems.Instance.gameData.engineerCosts[gameData.maxEngineers - 1];
              textMesh.text = string.Format("{0:#,0}", cost);

              // Engineers are paid in ore, unlike buildings, which are paid in food or metal.
              if (playerData.ore < cost)
              {
                textMesh.color = Color.red;
              }
              else
              {
                textMesh.color = Color.white;
              }
              textMesh.Commit();
            }
            break;

          case "Limits":
            {
              tk2dTextMesh textMesh = child.GetComponent<tk2dTextMesh>();
              textMesh.text = string.Format("{0}/{1}", playerData.engineers, gameData.maxEngineers);
              textMesh.Commit();
            }
            break;
        }

      }

      // Disable button if we can't buy one
      if (playerData.engineers >= gameData.maxEngineers ||
          (GameSystems.Instance.IsInTutorialMode() && GameSystems.Instance.tutorialManager.CanBuyEngineer() == false))
      {
        // Greyed when the cap is reached or the tutorial forbids buying; the same test, negated,
        // picks the press and lift looks for this button.
        UIShader.Enable(btnEngineer, "Torus/Monochrome");
      }
      else
      {
        UIShader.Disable(btnEngineer, "Torus/Monochrome");
        UIShader.Disable(btnEngineer, "Torus/BrightenMonochrome");
        UIShader.Disable(btnEngineer, "Torus/Brighten");
      }
    }

    // Disable exit button during tutorial
    if (GameSystems.Instance.IsInTutorialMode())
    {
      // In the tutorial, exit and back stay grey, and their click handlers also refuse to leave
      // the screen.
      UIShader.Enable(btnExit, "Torus/Monochrome");
      UIShader.Enable(btnBack, "Torus/Monochrome");
    }
    else
    {
      UIShader.Disable(btnExit, "Torus/Monochrome");
      UIShader.Disable(btnExit, "Torus/BrightenMonochrome");
      UIShader.Disable(btnExit, "Torus/Brighten");

      UIShader.Disable(btnBack, "Torus/Monochrome");
      UIShader.Disable(btnBack, "Torus/BrightenMonochrome");
      UIShader.Disable(btnBack, "Torus/Brighten");
    }
  }

  /// <summary>
  /// Makes the next PurchaseBuilding place the building at (gx, gy) instead of near the screen
  /// centre; the override is then cleared.
  /// </summary>
  public void SetNextBuildLocation(int gx, int gy)
  {
    bOverrideBuildLocation = true;
    buildLocationOverride = new GridManager.GridCoord(gx, gy);
  }

  /// <summary>
  /// The click sound plays even when the tutorial blocks leaving.
  /// </summary>
  void BtnExit_OnClick()
  {
    // Do not exit during tutorial
    if (GameSystems.Instance.IsInTutorialMode() == false)
    {
      StructureController.Instance.PopToHUD();
    }

    AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
  }

  /// <summary>
  /// Both the Click and Back sounds play before the tutorial check, so a blocked back press still
  /// makes a sound.
  /// </summary>
  void BtnBack_OnClick()
  {
    AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
    AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Back, Vector3.zero);

    // Cannot go back while in tutorial mode
    if (GameSystems.Instance.IsInTutorialMode() == false)
    {
      StructureController.Instance.PopScreen();
    }
  }

  /// <summary>
  /// Records the press point and clears movedCursor for the release handlers, then finds the
  /// pressed slot by linear search; if nothing matches, the index ends equal to buildings.Length
  /// and the engineer and other branches are tried.
  /// </summary>
  void Item_OnDownUIItem(tk2dUIItem uiItem)
  {
    onDownPosition = Input.mousePosition;
    movedCursor = false;

    int purchaseButtonIndex = 0;
    for (; purchaseButtonIndex<buildings.Length; purchaseButtonIndex++)
    {
      if (uiItem.gameObject == buildings[purchaseButtonIndex])
      {
        break;
      }
    }

    if (purchaseButtonIndex < buildings.Length)
    {
      BuildingManager.BuildingType buildingType = (BuildingManager.BuildingType)purchaseButtonIndex;

      if (BuildingManager.Instance.CanBuildingBePurchased(buildingType))
      {
        // The pressed look keeps unavailable buttons grey by using BrightenMonochrome instead of
        // Brighten.
        UIShader.Enable(uiItem.gameObject, "Torus/Brighten");
      }
      else
      {
        UIShader.Enable(uiItem.gameObject, "Torus/BrightenMonochrome");
      }

    }
    else if (uiItem.gameObject == btnEngineer)
    {
      // Purchasable means below the engineer cap and, in the tutorial, allowed by the tutorial
      // manager, the same rule as in InitialiseElements.
      if (GameSystems.Instance.playerData.engineers < GameSystems.Instance.gameData.maxEngineers &&
          (!GameSystems.Instance.IsInTutorialMode() || GameSystems.Instance.tutorialManager.CanBuyEngineer()))
      {
        UIShader.Enable(uiItem.gameObject, "Torus/Brighten");
      }
      else
      {
        UIShader.Enable(uiItem.gameObject, "Torus/BrightenMonochrome");
      }
    }
    else
    {
      // Exit and back keep a grey pressed look during the tutorial; every other button simply
      // brightens.
      if (GameSystems.Instance.IsInTutorialMode() && (uiItem.gameObject == btnExit || uiItem.gameObject == btnBack))
      {
        UIShader.Enable(uiItem.gameObject, "Torus/BrightenMonochrome");
      }
      else
      {
        UIShader.Enable(uiItem.gameObject, "Torus/Brighten");
      }
    }
  }

  /// <summary>
  /// Restores the resting look that InitialiseElements chose, using the same three-way split as the
  /// press handler.
  /// </summary>
  void Item_OnUpUIItem(tk2dUIItem uiItem)
  {
    int purchaseButtonIndex = 0;
    for (; purchaseButtonIndex<buildings.Length; purchaseButtonIndex++)
    {
      if (uiItem.gameObject == buildings[purchaseButtonIndex])
      {
        break;
      }
    }

    if (purchaseButtonIndex < buildings.Length)
    {
      BuildingManager.BuildingType buildingType = (BuildingManager.BuildingType)purchaseButtonIndex;

      if (BuildingManager.Instance.CanBuildingBePurchased(buildingType))
      {
        UIShader.Disable(uiItem.gameObject);
      }
      else
      {
        UIShader.Enable(uiItem.gameObject, "Torus/Monochrome");
      }
    }
    else if (uiItem.gameObject == btnEngineer)
    {
      if (GameSystems.Instance.playerData.engineers < GameSystems.Instance.gameData.maxEngineers &&
          (!GameSystems.Instance.IsInTutorialMode() || GameSystems.Instance.tutorialManager.CanBuyEngineer()))
      {
        UIShader.Disable(uiItem.gameObject);
      }
      else
      {
        UIShader.Enable(uiItem.gameObject, "Torus/Monochrome");
      }
    }
    else
    {
      if (GameSystems.Instance.IsInTutorialMode() && (uiItem.gameObject == btnExit || uiItem.gameObject == btnBack))
      {
        UIShader.Enable(uiItem.gameObject, "Torus/Monochrome");
      }
      else
      {
        UIShader.Disable(uiItem.gameObject);
      }
    }
  }

  /// <summary>
  /// Acts only for a tap, not a scroll; it matches the released item against each non-null slot's
  /// tk2dUIItem and sets movedCursor at the end so a repeated release from the same press does
  /// nothing.
  /// </summary>
  void Item_OnReleaseUIItem(tk2dUIItem uiItem)
  {
    if (!movedCursor)
    {
      int purchaseButtonIndex = 0;
      for (; purchaseButtonIndex < buildings.Length; purchaseButtonIndex++)
      {
        if (buildings[purchaseButtonIndex] != null)
        {
          tk2dUIItem purchaseButtonUIItem = buildings[purchaseButtonIndex].GetComponent<tk2dUIItem>();
          if (purchaseButtonUIItem == uiItem)
          {
            break;
          }
        }
      }

      if (purchaseButtonIndex != buildings.Length)
      {
        BuildingManager buildingManager = BuildingManager.Instance;
        BuildingManager.BuildingType buildingType = (BuildingManager.BuildingType)purchaseButtonIndex;

        UIShopButton shopButton = buildings[purchaseButtonIndex].GetComponent<UIShopButton>();
        if (shopButton)
        {
          // An open info panel consumes the tap: it is closed and nothing is bought, and the early
          // return leaves movedCursor unchanged.
          if (shopButton.InfoPanelVisible == true)
          {
            shopButton.HideInfoPanel();
            return;
          }
        }

        // The type is stored before PurchaseBuilding runs because PurchaseBuilding reads it; the
        // screen closes to the HUD first.
        if (buildingManager.CanBuildingBePurchased(buildingType))
        {
          buildingCostType = buildingManager.GetBuildingUpgradeResourceType(buildingType);
          buildingToPurchaseType = (BuildingManager.BuildingType)purchaseButtonIndex;

          StructureController.Instance.PopToHUD();
          AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);

          PurchaseBuilding();
        }
        else
        {
          LocalisationManager locManager = LocalisationManager.Instance;
          GameData gameData = GameSystems.Instance.gameData;

          // If none is built yet, the first base level with a non-zero limit is named; for
          // example, a row [0,0,1,2] gives level 2 and an "UpgradeBaseCampToUnlock" message, and
          // an all-zero row reports "BuiltMaxAmount".
          if (buildingManager.GetPlayerBuildingListCount(buildingType) == 0)
          {
            // Find first level limit that is above 0
            int unlockLevel = 0;
            for (; unlockLevel < gameData.buildingLimits.GetLength(1); ++unlockLevel)
            {
              if (gameData.buildingLimits[(int)buildingType, unlockLevel] > 0)
              {
                break;
              }
            }
                
            if (unlockLevel < gameData.buildingLimits.GetLength(1))
            {
              string str = locManager.GetString(((BuildingManager.BuildingLevel)unlockLevel).ToString());
              StructureController.Instance.PushErrorMessage(string.Format(locManager.GetString("UpgradeBaseCampToUnlock"), str));
            }
            else
            {
              StructureController.Instance.PushErrorMessage(locManager.GetString("BuiltMaxAmount"));
            }
          }
          else
          {
            // Find overall limit for the building type
            int baseLvl = buildingManager.GetBaseCampLevel();
            // The scan starts at the current base level, whose own limit never exceeds itself, and
            // stops at the first level that raises the limit; for example, at level 1 with row
            // [1,2,2,3], it stops at level 3.
            int overallLimit = gameData.buildingLimits[(int)buildingType, baseLvl];

            // Increment base level till limit increases, thus grabbing first valid base level
            for (; baseLvl < gameData.buildingLimits.GetLength(1); ++baseLvl)
            {
              if (gameData.buildingLimits[(int)buildingType, baseLvl] > overallLimit)
              {
                break;
              }
            }

            // No higher limit at any level means the player has already reached the most this type
            // allows.
            if (baseLvl < gameData.buildingLimits.GetLength(1))
            {
              string str = locManager.GetString(((BuildingManager.BuildingLevel)baseLvl).ToString());
              StructureController.Instance.PushErrorMessage(string.Format(locManager.GetString("UpgradeBaseCampToBuild"), str));
            }
            else
            {
              StructureController.Instance.PushErrorMessage(locManager.GetString("BuiltMaxAmount"));
            }
          }
        }
      }
      else
      {
        // Reached when the released item matches no non-null building slot.
        FSDebug.Log("Error: Unknown building");
      }

      movedCursor = true;
    }
  }

  private void PurchaseBuilding()
  {
    BuildingManager buildingManager = BuildingManager.Instance;

    // Spawn the building at the centre of the screen
    GridManager.GridCoord gridCoord;

    // The building's footprint size, taken by type, sizes the deployable search and the camera
    // offset.
    int buildingSize = (int)buildingManager.buildingSizes[(int)buildingToPurchaseType];

    // The override is used once and then cleared, so later purchases fall back to the screen
    // centre.
    if (bOverrideBuildLocation == true)
    {
      gridCoord = buildLocationOverride;
      bOverrideBuildLocation = false;
    }
    else
    {
      // Work out where we should spawn in the map
      Vector3 screenCentre = Camera.main.ScreenToWorldPoint(new Vector3(Screen.width / 2f, Screen.height / 2f, 0.0f));
      // The depth is derived from y through GameSystems.GetSpriteDepthZFromY before the point is
      // converted from isometric to cartesian and then to a grid cell.
      screenCentre.z = GameSystems.GetSpriteDepthZFromY(screenCentre.y);
      Vector3 cartesianCentre = Singleton<GridManager>.Instance.IsometricToCartesian(screenCentre);
      Singleton<GridManager>.Instance.CartesianToGridCoord(cartesianCentre, out gridCoord);
      // gridCoord serves as both the input cell and the output, the nearest cell where a building
      // of this size can be deployed.
      Singleton<GridManager>.Instance.GetClosestDeployableLocation(gridCoord, null, buildingSize, out gridCoord);

      // The row is shifted by size minus one; for example, a size-3 building moves 2 rows in gy.
      gridCoord.gy += buildingSize - 1;
    }

    BuildingManager.BuildingInitialiseData initialiseData = new BuildingManager.BuildingInitialiseData();

    GameObject building = buildingManager.SpawnBuilding(buildingToPurchaseType, BuildingManager.BuildingLevel.Level_New, gridCoord, GameSystems.Instance.playerData.allegiance, false, true, initialiseData);
    if (building)
    {
      // The new building is recorded as the purchase in progress and marked as held so the player
      // can place it.
      buildingManager.buildingPurchaseInProgress = building;
      buildingManager.SetBuildingHeld(building, true);

      // Raise z so building is clickable above others
      Vector3 position = building.transform.position;
      // The raised z keeps the held building clickable above the others.
      position.z = 10.0f;
      building.transform.position = position;

      // The camera target is offset by the footprint; for example, size 3 moves gx by 3 and gy by
      // 3>>1, which is 1.
      gridCoord.gx += buildingSize;
      gridCoord.gy += buildingSize >> 1;

      Singleton<CameraTopDown>.Instance.FocusOnGridCoord(gridCoord);
    }
  }
      
  /// <summary>
  /// After any open info panel is closed, the engineer button opens an ore confirmation if the
  /// player is under the cap, can afford the price and the tutorial allows it. If the player is
  /// short of ore, it goes to ScreenConfirmEnterShop, and at the cap it shows an error. If the
  /// player can afford one but the tutorial forbids it, only the click sound plays.
  /// </summary>
  void BtnEngineer_OnReleaseUIItem(tk2dUIItem uiItem)
  {
    if (!movedCursor)
    {
      GameSystems gameSystems = GameSystems.Instance;
      GameData gameData = gameSystems.gameData;
      PlayerData playerData = gameSystems.playerData;

      GameObject shopBtn = uiItem.gameObject;
      UIShopButton shopButton = shopBtn.GetComponent<UIShopButton>();
      if (shopButton)
      {
        if (shopButton.InfoPanelVisible == true)
        {
          shopButton.HideInfoPanel();
          return;
        }
      }

      if (playerData.engineers < gameData.maxEngineers)
      {
        if (gameData.engineerCosts[playerData.engineers] <= playerData.ore)
        {
          if (!GameSystems.Instance.IsInTutorialMode() || GameSystems.Instance.tutorialManager.CanBuyEngineer())
          {
            StructureController.Instance.PushScreen(ScreenConfirmOre.screenName);
            
            // The screen just pushed is fetched as the current screen and given its title, prompt,
            // price and PurchaseEngineerCallback.
            GameObject confirmScreen = StructureController.Instance.GetCurrentScreen();
            ScreenConfirmOre screenConfirmOre = confirmScreen.GetComponent<ScreenConfirmOre>();
            screenConfirmOre.InitialiseElements("Purchase Engineer", "Are you sure you wish to purchase an Engineer?", gameData.engineerCosts[playerData.engineers], this.PurchaseEngineerCallback);
          }
        }
        else
        {
          StructureController.Instance.PopToHUD();
          StructureController.Instance.PushScreen(ScreenConfirmEnterShop.screenName);
        }
      }
      else
      {
        StructureController.Instance.PushErrorMessage(LocalisationManager.Instance.GetString("BuiltMaxAmount_Engineers"));
      }

      AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);

      movedCursor = true;
    }
  }

  /// <summary>
  /// The price is read with the count before the increment, so the deduction must come first; for
  /// example, with 2 engineers, engineerCosts[2] is taken and the count becomes 3. After that,
  /// engineers are spawned, the purchase is sent through Web.BuyEngineer, the screen closes, the
  /// HUD refreshes, and the goal and achievement counters each go up by 1.
  /// </summary>
  void PurchaseEngineerCallback()
  {
    GameSystems gameSystems = GameSystems.Instance;
    GameData gameData = gameSystems.gameData;
    PlayerData playerData = gameSystems.playerData;

    FSDebug.Log("Client purchased engineer");

    playerData.ore -= gameData.engineerCosts[playerData.engineers];
    playerData.engineers++;
    ActorManager.Instance.SpawnEngineers();

    Web webClient = new Web();
    // The web request runs as a coroutine on the GameSystems singleton, not on this screen's own
    // MonoBehaviour.
    Singleton<GameSystems>.Instance.StartCoroutine(webClient.BuyEngineer());

    StructureController.Instance.PopToHUD();

    gameSystems.uiHud.Refresh();

    // Update Goal for purchasing engineer
    GoalManager.Instance.IncrementGoal("GOALD_ORE4", 1);

    // Update achievement for purchasing engineer
    AchievementManager.Instance.IncrementAchievement("ACH_UPGRADE2", 1);
  }
}
