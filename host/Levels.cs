// The levels, as the Unity editor's scenes would hold them: each object the scripts find by tag or name, made from
// the project's own classes; public fields the code reads get blank placeholders. No game logic.
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Levels
{
	public static void Build(string level)
	{
		if (level == "Splash") Splash();
		else if (level == "TitleScreen") TitleScreen();
		else Debug.LogError("Levels: no level named " + level);
	}

	static void Splash()
	{
		Make("tk2dCameraUI", null, typeof(Camera), typeof(tk2dCamera)).tag = "tk2dCameraUI";
		Splash splash = Make("Splash", null, typeof(Splash)).GetComponent<Splash>();
		splash.splashScreens = new[] { Sprite("SplashScreen1", splash.transform), Sprite("SplashScreen2", splash.transform) };
		foreach (GameObject screen in splash.splashScreens) screen.SetActive(false);
		splash.backgroundColours = new[] { Color.black, Color.white };
	}

	// Screens in StructureController.screens, by the name the code pushes: (name, component, tag).
	static readonly (string name, string type, string tag)[] Screens =
	{
		("UIHud", "UIHUD", "Untagged"), ("UIBattleHUD", "UIBattleHUD", "Untagged"),
		("UIBuildingSelectedHUD", "UIBuildingSelectedHUD", "Untagged"), ("UITutorialHUD", "UITutorialHUD", "Untagged"),
		("ScreenError", "ScreenError", S), ("ScreenUpdateAvailable", "ScreenUpdateAvailable", S),
		("ScreenInAppPurchasesMsg", "ScreenInAppPurchasesMsg", S), ("ScreenStory", "ScreenStory", S),
		("ScreenRaceSelect", "ScreenRaceSelect", S), ("ScreenUnderAttack", "ScreenUnderAttack", S),
		("ScreenHaveBeenAttacked", "ScreenHaveBeenAttacked", S), ("ScreenConfirmEnterShop", "ScreenConfirmEnterShop", S),
		("ScreenConfirmOre", "ScreenConfirmOre", S), ("ScreenPromptOkCancel", "ScreenPromptOkCancel", S),
		("ScreenDialogBox", "ScreenDialogBox", S), ("ScreenBuildingInfo", "ScreenBuildingInfo", S),
		("ScreenBuildingUpgrade", "ScreenBuildingUpgrade", R), ("ScreenShop", "ScreenShop", R),
		("ScreenShopAlienOre", "ScreenShopAlienOre", R), ("ScreenShopBoost", "ScreenShopBoost", R),
		("ScreenShopShield", "ScreenShopShield", R), ("ScreenShopBuilding", "ScreenShopBuilding", R),
		("ScreenShopFood", "ScreenShopFood", R), ("ScreenShopMetal", "ScreenShopMetal", R),
		("ScreenLogBook", "ScreenLogbook", S), ("ScreenBattleLog", "ScreenBattleLog", S),
		("ScreenAchievements", "ScreenAchievements", S), ("ScreenGoals", "ScreenGoals", S),
		("ScreenActiveBoosts", "ScreenActiveBoosts", S), ("ScreenSettings", "ScreenSettings", S),
		("ScreenUnitTraining", "ScreenUnitTraining", R), ("ScreenAcademy", "ScreenAcademy", R),
		("ScreenGlobalConflict", "ScreenGlobalConflict", R), ("ScreenAttack", "ScreenAttack", S),
		("ScreenSinglePlayerMap", "ScreenSinglePlayerMap", S), ("ScreenMissionBriefing", "ScreenMissionBriefing", S),
		("ScreenSeason4Campaign", null, S), ("ScreenPostBattle", "ScreenPostBattle", S),
	};
	const string S = "StructureScreen", R = "StructureScreenResources";

	// texts the scene itself holds (its callers push the screen without any), from the strings file: (path under UIRoot, key)
	static readonly (string path, string key)[] SceneTexts =
	{
		("ScreenConfirmEnterShop/Title", "ScreenConfirmEnterShop_NotEnoughOre_Title"), ("ScreenConfirmEnterShop/Text", "ScreenConfirmEnterShop_NotEnoughOre_Body"),
		("ScreenConfirmEnterShop/Button/Text", "ScreenConfirmEnterShop_NotEnoughOre_Button"),
	};

	static void TitleScreen()
	{
		GameManager gameManager = Make("GameManager", null, typeof(GameManager)).GetComponent<GameManager>();
		gameManager.achievementManagerPrefab = Manager(typeof(AchievementManager));
		gameManager.goalManagerPrefab = Manager(typeof(GoalManager));
		gameManager.gameCenterManagerPrefab = Manager(typeof(GameCenterManager));
		gameManager.localisationManagerPrefab = Manager(typeof(LocalisationManager));
		gameManager.iapManagerPrefab = Manager(typeof(IAPManager));
		gameManager.uiHealthBarManagerPrefab = Manager(typeof(UIHealthBarManager));
		gameManager.effectManagerPrefab = Manager(typeof(EffectManager));
		gameManager.safeZoneManagerPrefab = Manager(typeof(SafeZoneManager));
		gameManager.transitionManagerPrefab = Manager(typeof(TransitionManager));
		gameManager.projectileManagerPrefab = Manager(typeof(ProjectileManager));
		gameManager.businessAnalyticsManagerPrefab = Manager(typeof(BusinessAnalyticsManager));
		gameManager.apmetrixInterfacePrefab = Manager(typeof(ApmetrixTaskMaster));
		gameManager.apmetrixWrapperPrefab = Manager(typeof(Apmetrix));
		gameManager.notificationManagerPrefab = Manager(typeof(NotificationManager));
		gameManager.millennialMediaPrefab = Manager(typeof(MillennialMedia));
		Prefabs();

		Make("SceneStart", null, typeof(SceneStart));
		Make("Main Camera", null, typeof(Camera), typeof(tk2dCamera)).tag = "MainCamera";
		Make("tk2dCameraUI", null, typeof(Camera), typeof(tk2dCamera)).tag = "tk2dCameraUI";
		GridManager grid = Make("GridManager", null, typeof(GridManager)).GetComponent<GridManager>();
		AstarPath astar = Make("AstarPath", null, typeof(AstarPath)).GetComponent<AstarPath>();
		astar.width = grid.gridWidth;
		astar.depth = grid.gridHeight;
		astar.nodeSize = grid.gridCellSize;
		astar.origin = Vector3.zero;

		GameObject root = Make("UIRoot", null);
		root.tag = "UIRoot";
		Make("UIScreenButton", root.transform, typeof(BoxCollider), typeof(UIScreenButton));
		Placeholder("UIBuildingCreate", "UIBuildingCreate", root.transform, typeof(UIBuildingCreate), null, Plain).SetActive(false);
		StructureController controller = Make("StructureController", root.transform, typeof(StructureController)).GetComponent<StructureController>();
		var screens = new List<GameObject>();
		foreach (var (name, type, tag) in Screens)
		{
			GameObject screen = Placeholder(name, name, root.transform, type == null ? typeof(GameObject) : GameType(type), null, Plain);
			screen.tag = tag;
			if (name == "UIBuildingSelectedHUD")   // one panel shows at a time: all start hidden
				for (int i = 0; i < screen.transform.childCount; i++) screen.transform.GetChild(i).gameObject.SetActive(!screen.transform.GetChild(i).name.StartsWith("uiBuildingSelectedType"));
			screen.SetActive(false);
			screens.Add(screen);
		}
		controller.screens = screens.ToArray();
		Fill(controller.gameObject);
		var strings = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(Path.GetDirectoryName(game.Location), "Localisation.json")));
		foreach (var (path, key) in SceneTexts) root.transform.FindChild(path).GetComponent<tk2dTextMesh>().text = strings[key];
		// the credits asset (CSV lines "Kind,Text" split by '\r') is not in the repository: a placeholder roll
		screens.Find(s => s.name == "ScreenSettings").GetComponent<ScreenSettings>().credits = new TextAsset("Company,FALLING SKIES\rTitle,Credits\rPerson,(the credits asset is not in the repository)\rLineBreak\r");
	}

	// Prefabs Resources.Load asks for, built once (they outlive level loads like project assets).
	static void Prefabs()
	{
		if (Resources.Load("Prefabs/AudioManagerBuild") != null) return;
		foreach (string mode in new[] { "Build", "Battle" })
		{
			AudioManager audio = Prefab("Prefabs/AudioManager" + mode, typeof(AudioManager)).GetComponent<AudioManager>();
			audio.music = Clips("Music", Enum.GetValues(typeof(AudioManager.MusicTracks)).Length, 120f);
			audio.environments = Clips("Environment", 24, 10f);
			audio.sounds = Clips("Sound", Enum.GetValues(typeof(AudioManager.Sounds)).Length, 0.5f);
			audio.towerSounds = Clips("Tower", 8, 0.5f);
			audio.buildingSounds = Clips("Building", 16, 0.5f);
			audio.battleSounds = Enumerable.Range(0, 32).Select(i => new BattleSoundClips { audioClips = Clips("Battle" + i + "_", 2, 0.5f) }).ToArray();
			audio.uiSounds = Enumerable.Range(0, Enum.GetValues(typeof(AudioManager.UISounds)).Length).Select(i => new UISoundClips { audioClips = Clips("UI" + i + "_", 2, 0.5f) }).ToArray();
		}
		GameObject[] human = Units("Human", typeof(ActorManager.HumanActorType)), alien = Units("Alien", typeof(ActorManager.AlienActorType));
		foreach (string name in new[] { "ActorManagerHuman", "ActorManagerAlien", "ActorManagerBuildModeHuman", "ActorManagerBuildModeAlien" })
		{
			ActorManager actors = Prefab("Prefabs/" + name, typeof(ActorManager)).GetComponent<ActorManager>();
			actors.humanActors = human;
			actors.alienActors = alien;
			actors.actorArchetypeMoveSpeed = new[] { 1f, 1f, 1.5f, 1f, 1f, 1.5f, 1f, 0.8f, 1f };
		}
		GameObject[] humanBuildings = Buildings("Human"), alienBuildings = Buildings("Alien");
		foreach (string race in new[] { "Human", "Alien" })
		{
			BuildingManager buildings = Prefab("Prefabs/BuildingManager" + race, typeof(BuildingManager)).GetComponent<BuildingManager>();
			buildings.buildingHumanPrefabs = humanBuildings;
			buildings.buildingAlienPrefabs = alienBuildings;
			Fill(buildings.gameObject, "Prefabs/BuildingManager" + race);
		}
	}

	static readonly Dictionary<BuildingManager.BuildingType, Type> BuildingClasses = new Dictionary<BuildingManager.BuildingType, Type>
	{
		[BuildingManager.BuildingType.Barracks] = typeof(BuildingBarracks), [BuildingManager.BuildingType.Academy] = typeof(BuildingAcademy),
		[BuildingManager.BuildingType.Farm] = typeof(BuildingFarm), [BuildingManager.BuildingType.MetalMine] = typeof(BuildingResource),
	};

	// Building prefabs, index type * 10 + level (one prefab per type serves every level): a sprite and the type's class.
	static GameObject[] Buildings(string race)
	{
		var prefabs = new List<GameObject>();
		foreach (BuildingManager.BuildingType type in Enum.GetValues(typeof(BuildingManager.BuildingType)).Cast<BuildingManager.BuildingType>().Distinct())
		{
			Type kind = BuildingClasses.TryGetValue(type, out Type special) ? special : typeof(Building);
			GameObject prefab = Prefab("Host/Buildings/" + race + "_" + type, typeof(tk2dSprite), typeof(MeshRenderer), kind);
			prefab.GetComponent<tk2dSprite>().SetSprite(race + "_" + type + "_01");
			if (type == BuildingManager.BuildingType.Tower_Heavy) prefab.GetComponent<Building>().projectilePrefab = ProjectilePrefab("ShellProjectile");
			prefabs.AddRange(Enumerable.Repeat(prefab, 10));
		}
		return prefabs.ToArray();
	}

	// Unit prefabs, index type * 5 + level: Actor, its controller, a Seeker and an animated sprite with the clips Actor plays.
	static GameObject[] Units(string race, Type actorTypes)
	{
		var units = new List<GameObject>();
		tk2dSpriteAnimation library = new tk2dSpriteAnimation { name = race + "Units" };
		library.clips = Enum.GetNames(typeof(Actor.EAnimations)).Select(clip => new tk2dSpriteAnimationClip
		{
			name = clip,
			fps = 10f,
			wrapMode = clip.StartsWith("Fire") ? tk2dSpriteAnimationClip.WrapMode.Once : tk2dSpriteAnimationClip.WrapMode.Loop,
			frames = Enumerable.Range(0, 4).Select(f => new tk2dSpriteAnimationFrame
			{
				spriteId = f,
				triggerEvent = clip.StartsWith("Fire") && f >= 2,
				eventInt = f == 3 ? 1 : 0,
			}).ToArray(),
		}).ToArray();
		string[] names = Enum.GetNames(actorTypes);
		for (int type = 0; type < (int)ActorManager.Archetype.Count; type++)
			for (int level = 0; level < (int)ActorManager.ActorLevel.Count; level++)
			{
				var archetype = (ActorManager.Archetype)type;
				Type controller = archetype == ActorManager.Archetype.Engineer ? typeof(AIControllerEngineer) : typeof(AIController);
				GameObject unit = Prefab("Host/Units/" + race + "_" + names[type] + "_" + (level + 1), typeof(tk2dSprite), typeof(MeshRenderer), typeof(tk2dSpriteAnimator), typeof(Seeker), typeof(Actor), controller);
				unit.GetComponent<tk2dSpriteAnimator>().Library = library;
				Actor actor = unit.GetComponent<Actor>();
				actor.archetype = archetype;
				actor.level = (ActorManager.ActorLevel)level;
				bool melee = archetype == ActorManager.Archetype.Engineer || archetype == ActorManager.Archetype.Healer || archetype == ActorManager.Archetype.CloseRange
					|| (race == "Alien" && (archetype == ActorManager.Archetype.CloseRangeElite || archetype == ActorManager.Archetype.Scout));
				if (!melee) actor.projectilePrefab = ProjectilePrefab(race == "Human" ? "TracerOrangeProjectile" : "TracerBlueProjectile");
				units.Add(unit);
			}
		return units.ToArray();
	}

	static Projectile ProjectilePrefab(string name)
	{
		GameObject prefab = Resources.Load("Host/Projectiles/" + name) as GameObject ?? Prefab("Host/Projectiles/" + name, typeof(tk2dSprite), typeof(MeshRenderer), typeof(Projectile));
		return prefab.GetComponent<Projectile>();
	}

	static readonly string[] EffectNames = { "BattlePlacementRing", "CollectFood", "CollectMetal", "BuildBoostTwirl", "MuzzleFlashAlienTower", "MuzzleFlashHumanTower", "MeleeImpact", "ActorDie", "ActorHealDamage", "BuildingExplosion" };

	// A manager prefab (GameManager instantiates it): the manager component and its wired fields.
	static GameObject Manager(Type type)
	{
		string key = "Host/Managers/" + type.Name;
		if (Resources.Load(key) is GameObject built) return built;
		GameObject prefab = Prefab(key, type);
		if (type == typeof(EffectManager))
			prefab.GetComponent<EffectManager>().effectPrefabs = EffectNames.Select(name =>
			{
				GameObject effect = Prefab("Host/Effects/" + name, typeof(tk2dSprite), typeof(MeshRenderer), name == "BuildBoostTwirl" ? typeof(EffectBuildBoostTwirl) : typeof(Effect));
				Effect e = effect.GetComponent<Effect>();
				e.sprite = effect.GetComponent<tk2dSprite>();
				e.lifetime = name == "BuildBoostTwirl" ? 0f : name.StartsWith("MuzzleFlash") ? 0.1f : 0.5f;
				return effect;
			}).ToArray();
		if (type == typeof(ProjectileManager))
		{
			prefab.GetComponent<ProjectileManager>().projectilePrefabs = new[] { "TracerBlueProjectile", "TracerOrangeProjectile", "TracerBlueSpreadProjectile", "TracerOrangeSpreadProjectile", "ShellProjectile" }
				.Select(name => ProjectilePrefab(name).gameObject).ToArray();
			ProjectilePrefab("ShellProjectile").damageRadiusCells = 1;
		}
		Fill(prefab, key);
		return prefab;
	}

	// ---- the builder ----

	static Assembly game => typeof(GameSystems).Assembly;
	static Type GameType(string name) => game.GetType(name) ?? typeof(tk2dUIItem).Assembly.GetType(name) ?? throw new ArgumentException("Levels: no class " + name);

	static GameObject Make(string name, Transform parent, params Type[] types)
	{
		GameObject go = new GameObject(name);
		if (parent != null) go.transform.parent = parent;
		Add(go, types);
		return go;
	}

	// a prefab: out of the scene, registered before it gets components so it gets no messages
	static GameObject Prefab(string key, params Type[] types)
	{
		GameObject go = new GameObject(key.Substring(key.LastIndexOf('/') + 1));
		Resources.Register(key, go);
		Add(go, types);
		return go;
	}

	static void Add(GameObject go, IEnumerable<Type> types)
	{
		foreach (Type type in types)
		{
			if (type == typeof(GameObject) || (type != typeof(UIShader) && go.GetComponent(type.Name) != null)) continue;
			Component c = go.AddComponent(type);
			if (c is MeshRenderer r) r.sharedMaterial = new Material(Shader.Find("tk2d/BlendVertexColor"));
		}
		if (types.Contains(typeof(UIShader)))
		{
			UIShader[] shaders = go.GetComponents<UIShader>();
			for (int i = 0; i < shaders.Length && i < ShaderNames.Length; i++) shaders[i].uiShader = Shader.Find(ShaderNames[i]);
		}
	}
	static readonly string[] ShaderNames = { "Torus/Monochrome", "Torus/Brighten", "Torus/BrightenMonochrome" };

	static GameObject Sprite(string name, Transform parent) => Make(name, parent, typeof(tk2dSprite), typeof(MeshRenderer));

	static AudioClip[] Clips(string name, int count, float length) =>
		Enumerable.Range(0, count).Select(i => new AudioClip(name + i, length)).ToArray();

	// ---- placeholders: what a blank stand-in for a field or named child carries, chosen by its name ----

	static readonly Type[] Button = { typeof(tk2dSprite), typeof(MeshRenderer), typeof(BoxCollider), typeof(tk2dUIItem), typeof(tk2dUITweenItem), typeof(UIShader), typeof(UIShader), typeof(UIShader) };
	static readonly Type[] Text = { typeof(tk2dTextMesh) };
	static readonly Type[] Picture = { typeof(tk2dSprite), typeof(MeshRenderer) };
	static readonly Type[] Bar = { typeof(tk2dSprite), typeof(MeshRenderer), typeof(tk2dUIProgressBar) };
	static readonly Type[] Scroll = { typeof(BoxCollider), typeof(tk2dUIItem), typeof(UIScrollableWindow) };
	static readonly Type[] Plain = new Type[0];

	// by key (the field name, or the object name for named children), first match
	static readonly (Regex name, Type[] kind)[] Kinds =
	{
		(new Regex("^(Button|Ore|PanelMiddle|Middle|Top|Lock|UI_.*)$"), Picture),
		(new Regex("^(Prestige|Time|Cost|Limits|MaxLevel|CurrentResource|TotalResource|removeButtonCost|AlienWins|HumanWins)$"), Text),
		(new Regex("^(Food|Metal)$"), Bar),
		(new Regex("^ProgressBarHighlight$"), new[] { typeof(tk2dClippedSprite), typeof(tk2dUIProgressBar) }),
		(new Regex("SpriteCollection"), new[] { typeof(tk2dSpriteCollection) }),
		(new Regex("^gauge"), Bar),
		(new Regex("^ScrollableWindow$"), Scroll),
		(new Regex("^Content$"), new[] { typeof(BoxCollider) }),
		(new Regex("(Text|Title|Label)$"), Text),
		(new Regex("[Bb]tn|[Bb]utton|^go(EndBattle|NextTarget|Attack)|Buy$|Donate$|^(ore)?shop$"), Button),
		(new Regex("(?i)progressbar|fill$"), Bar),
		(new Regex("Anchor$"), new[] { typeof(tk2dCameraAnchor) }),
		(new Regex("(?i)text|title|label|desc|name|cost|amount|timer|reward|progress$|version|userid|count"), Text),
		(new Regex("Panel|Group|Bars|Slots|^unlockable|Goals|TutorialArrow"), Plain),
	};

	static IEnumerable<Type> Kind(string name)
	{
		foreach (var (regex, kind) in Kinds) if (regex.IsMatch(name)) return kind;
		return Picture;
	}

	// Named children the code looks up (FindChild, switch on child.name, GetComponentsInChildren order), by object name.
	static readonly Dictionary<string, string[]> Children = new Dictionary<string, string[]>
	{
		["gauge"] = new[] { "CurrentResource", "TotalResource" },
		["Button"] = new[] { "Text" }, ["OkButton"] = new[] { "Text" }, ["CancelButton"] = new[] { "Text" },
		["ScrollableWindow"] = new[] { "Content" },
		["infoBars"] = new[] { "Text", "IncreaseText", "ProgressBarCurrent", "ProgressBarUpgrade", "ValueText", "InfoLabel" },
		["barracksPanelUnitSlots"] = new[] { "Image", "UIUnitLevelStars", "UnitCountText" },
		["unitButtons"] = new[] { "Image", "UIUnitLevelStars", "UnitCountText" },
		["UIUnitLevelStars"] = new[] { "Star1", "Star2", "Star3", "Star4", "Star5", "Star6" },
		["UnitLevelStars"] = new[] { "Star1", "Star2", "Star3", "Star4", "Star5" },
		["unlockableBuildings"] = new[] { "Text", "Building" },
		["unlockableUnits"] = new[] { "UIUnitLevelStars", "Unit" },
		["trainUnitButtons"] = new[] { "Lock", "Cost", "FoodIcon", "UnitHead", "InfoButton" },
		["unitResearchButtons"] = new[] { "Lock", "Cost", "FoodIcon", "MaxLevel", "InfoButton", "UnitHead" },
		["untrainUnitButtons"] = new[] { "UnitHead" },
		["Goals"] = new[] { "GoalDesc", "GoalOreReward", "GoalPrestigeReward", "GoalProgress", "CategoryText", "Ribbon1", "GoalReward", "ClaimRewardButton", "ProgressBar", "ProgressBarHighlight", "RewardAlphaBox" },
		["BoostPanels"] = new[] { "BonusTitle", "BonusDescription", "RequiredDonationText", "ResourceIcon" },
		["achievementPanelPrefab"] = new[] { "PanelMiddle", "AchievementName", "AchievementDesc", "AchievementRewardAmount", "AchievementProgress", "Ribbon1", "Ribbon2", "Ribbon3", "ProgressBarHighlight", "ProgressBar", "ClaimRewardButton", "AlienOreIcon", "AchievementReward", "RewardAlphaBox" },
		["achievementHeaderPrefab"] = new[] { "Middle", "Top", "HeaderText" }, ["ActiveBoostHeaderPrefab"] = new[] { "Middle", "Top", "HeaderText" },
		["achievementFooterPrefab"] = new[] { "Middle", "Top" }, ["ActiveBoostFooterPrefab"] = new[] { "Middle", "Top" },
		["ActiveBoostPanelPrefab"] = new[] { "PanelMiddle", "BoostName", "BoostDesc", "IconBackground", "PermanentBoostBuy", "GlobalConflictBoostDonate" },
		["IconBackground"] = new[] { "BoostIcon" },
		["battleLogPanelPrefab"] = new[] { "FoodStolenText", "MetalStolenText", "Prestige", "Time", "ReplayButton" },
		["PanelPrefab"] = new[] { "FoodText", "MetalText", "OreText", "Prestige", "Time", "LoadButton" },
		["troopsExpendedPrefab"] = new[] { "Text", "UnitSprite" },
		["ScreenPostBattle"] = new[] { "ResultAnchor" },
		["ResultAnchor"] = new[] { "DamageAmount", "ResultText", "Food", "Metal", "Prestige", "RewardsText", "TroopsExpendedText", "Star1", "Star2", "Star3" },
		["Food"] = new[] { "Text" }, ["Metal"] = new[] { "Text" }, ["Prestige"] = new[] { "Text" }, ["Ore"] = new[] { "Text" },
		["resourceBarsAnchor"] = new[] { "Food", "Metal", "Ore" },
		["PurchasePanel"] = new[] { "Cost", "SaleBanner", "Text", "Limits" },
		["shop"] = new[] { "PurchasePanel" }, ["oreshop"] = new[] { "PurchasePanel" },
		["ScreenError"] = new[] { "Title", "Text", "Button" }, ["ScreenConfirmOre"] = new[] { "Title", "Text", "Button" },
		["ScreenConfirmEnterShop"] = new[] { "Title", "Text", "Button" },
		["ScreenPromptOkCancel"] = new[] { "Title", "Text", "OkButton", "CancelButton" },
		["ScreenShopBuilding"] = new[] { "ScrollableWindow" },
		["ScreenUnitTraining"] = new[] { "UnitBackground1" },
		["UITutorialHUD"] = new[] { "TutorialText", "TutorialArrowPrimary", "TutorialArrowSecondary" },
		["TutorialArrowPrimary"] = new[] { "Arrow" }, ["TutorialArrowSecondary"] = new[] { "Arrow" },
		["SwitchTeamPanel"] = new[] { "Arrow" },
		["BattleProgress"] = new[] { "AlienFill", "AlienWinPercentText", "HumanWinPercentText", "AlienWins", "HumanWins" },
		["PreparationPhasePanel"] = new[] { "DonateFood", "DonateMetal", "DonateOre" }, ["BattlePhasePanel"] = new[] { "FoodDonations", "MetalDonations", "OreDonations" },
		["btnShopMain"] = new[] { "Text", "UI_HUDButton_Shop" }, ["btnAttack"] = new[] { "Text", "UI_HUDButton_Attack" },
		["finishButton"] = new[] { "Text", "UI_HUDButton_Finish" }, ["trainButton"] = new[] { "Text", "UI_HUDButton_Train" },
		["upgradeButton"] = new[] { "Text", "UI_HUDButton_Upgrade" },
		["alienButton"] = new[] { "Selected", "Text" }, ["humanButton"] = new[] { "Selected", "Text" },
	};

	// Game components a placeholder carries besides what its name gives, by field or object name.
	static readonly Dictionary<string, string[]> Components = new Dictionary<string, string[]>
	{
		["UIUnitLevelStars"] = new[] { "UIUnitLevelStars" }, ["UnitLevelStars"] = new[] { "UIUnitLevelStars" },
		["InfoButton"] = new[] { "UITrainUnitInfoButton" },
		["unitResearchButtons"] = new[] { "UIUnitResearchButton" },
		["upgradeUnlockPanels"] = new[] { "UIBuildingUnlockPanel" }, ["upgradeUnlockPanels8"] = new[] { "UIBuildingUnlockPanelWorkshop" },
		["SinglePlayerMissions"] = new[] { "UISinglePlayerMission" },
		["unitInfoPanel"] = new[] { "UITrainUnitPanelInfo" },
		["unitResearchPanelActive"] = new[] { "UIUnitResearchPanelActive" }, ["unitResearchPanelUpgrade"] = new[] { "UIUnitResearchPanelUpgrade" },
		["unitResearchPanelInfo"] = new[] { "UIUnitResearchPanelInfo" },
		["PreparationPhasePanel"] = new[] { "UIDonationPanel" }, ["BattlePhasePanel"] = new[] { "UIGCBattlePhasePanel" },
		["DonationInfoPanel"] = new[] { "UIGCDonationResourceInfo" },
		["DonateFood"] = new[] { "UIDonateResourceType" }, ["DonateMetal"] = new[] { "UIDonateResourceType" }, ["DonateOre"] = new[] { "UIDonateResourceType" },
		["FoodDonations"] = new[] { "UIGCBattlePhaseResourceDonations" }, ["MetalDonations"] = new[] { "UIGCBattlePhaseResourceDonations" },
		["OreDonations"] = new[] { "UIGCBattlePhaseResourceDonations" },
		["alienText"] = new[] { "tk2dUIItem" }, ["humanText"] = new[] { "tk2dUIItem" },
		["infoButton"] = new[] { "UIShopInfoButton" },
		["shop"] = new[] { "UIShopButton" }, ["oreshop"] = new[] { "UIShopOreButton" },
		["uiHealthBarBuildingPrefab"] = new[] { "UIHealthBar", "tk2dUIProgressBar" }, ["uiHealthBarUnitPrefab"] = new[] { "UIHealthBar", "tk2dUIProgressBar" },
		["errorMessagePrefab"] = new[] { "tk2dTextMesh" }, ["uiResourceCollectedPrefab"] = new[] { "tk2dTextMesh", "UIResourceCollected" },
		["unitTrainingProgressBarPrefab"] = new[] { "UIUnitTrainingProgressBar" }, ["unitUpgradeProgressBarPrefab"] = new[] { "UIUnitUpgradeProgressBar" },
		["buildingCollectFoodIcon"] = new[] { "BuildingCollectResourceIcon" }, ["creditObjectPrefabs"] = new[] { "tk2dTextMesh" },
	};

	// Inspector values of non-object fields, by object name: (field, value).
	static readonly Dictionary<string, (string field, object value)> Values = new Dictionary<string, (string, object)>
	{
		["DonateFood"] = ("donationResourceType", FallingSkies.Constants.ResourceType.Food), ["FoodDonations"] = ("resourceType", FallingSkies.Constants.ResourceType.Food),
		["DonateMetal"] = ("donationResourceType", FallingSkies.Constants.ResourceType.Metal), ["MetalDonations"] = ("resourceType", FallingSkies.Constants.ResourceType.Metal),
		["DonateOre"] = ("donationResourceType", FallingSkies.Constants.ResourceType.Ore), ["OreDonations"] = ("resourceType", FallingSkies.Constants.ResourceType.Ore),
	};

	// Array sizes the code indexes, by field name; element names where the code finds elements by name.
	static readonly Dictionary<string, int> Sizes = new Dictionary<string, int>
	{
		["infoBars"] = 4, ["barracksPanelUnitSlots"] = 8, ["upgradeUnlockPanels"] = 13, ["unlockableBuildings"] = 13, ["unlockableUnits"] = 8,
		["victoryStars"] = 3, ["unitButtons"] = 8, ["trainUnitButtons"] = 8, ["untrainUnitButtons"] = 8, ["unitTrainedCountLabels"] = 8,
		["unitResearchButtons"] = 8, ["Goals"] = 2, ["BoostPanels"] = 3, ["Stars"] = 3, ["SinglePlayerMissions"] = 30,
		["shields"] = 4, ["boosts"] = 6, ["foods"] = 4, ["metals"] = 4, ["creditObjectPrefabs"] = 4,
		["buildingHumanSpriteCollectionPrefabs"] = 10, ["buildingAlienSpriteCollectionPrefabs"] = 10, ["buildingGroundPatchPrefabs"] = 5,
	};
	static readonly Dictionary<string, string[]> Names = new Dictionary<string, string[]>
	{
		["ScreenShop.items"] = new[] { "ScreenShopAlienOre", "ScreenShopBoost", "ScreenShopShield", "ScreenShopBuilding", "ScreenShopFood", "ScreenShopMetal" },
		["ScreenShopBuilding.buildings"] = new[] { "BtnBaseCamp", "BtnBarracks", "BtnAcademy", "BtnWall", "BtnFarm", "BtnFoodStorage", "BtnMetalMine", "BtnMetalStorage", "BtnWorkshop", "BtnHeavyTower", "BtnSpreadTower", "BtnLongTower", "BtnStraightShooter" },
		["ScreenShopAlienOre.items"] = new[] { "alienore_002", "alienore_003", "alienore_004", "alienore_005", "alienore_006" },
	};
	// scene-set string ids of shop tiles (UIShopButton): {0} = index + first, {1} = the BuildingType of the index
	static readonly Dictionary<string, (string title, string info, int first)> ShopStrings = new Dictionary<string, (string, string, int)>
	{
		["ScreenShopBoost.boosts"] = ("SHOP_Boosts_{0}_Title", "SHOP_Boosts_{0}_Info", 1), ["ScreenShopShield.shields"] = ("SHOP_Shields_{0}_Title", "SHOP_Shields_{0}_Info", 1),
		["ScreenShopFood.foods"] = ("SHOP_Food_{0}_Title", "SHOP_Food_{0}_Info", 1), ["ScreenShopMetal.metals"] = ("SHOP_Metal_{0}_Title", "SHOP_Metal_{0}_Info", 1),
		["ScreenShopAlienOre.items"] = ("SHOP_Ore_{0}_Title", "SHOP_Ore_{0}_Info", 2), ["ScreenShopBuilding.buildings"] = ("building_type_{1}", "building_type_{1}_info", 0),
	};
	// the building shop's tiles that carry a race icon (ShopBuildingIcon), by tile name
	static readonly Dictionary<string, ShopBuildingIcon.Building> ShopIcons = new Dictionary<string, ShopBuildingIcon.Building>
	{
		["BtnBarracks"] = ShopBuildingIcon.Building.Barracks, ["BtnAcademy"] = ShopBuildingIcon.Building.Academy, ["BtnWall"] = ShopBuildingIcon.Building.Wall,
		["BtnFarm"] = ShopBuildingIcon.Building.Farm, ["BtnFoodStorage"] = ShopBuildingIcon.Building.FoodStorage, ["BtnMetalMine"] = ShopBuildingIcon.Building.MetalMine,
		["BtnMetalStorage"] = ShopBuildingIcon.Building.MetalStorage, ["BtnWorkshop"] = ShopBuildingIcon.Building.Workshop,
		["BtnHeavyTower"] = ShopBuildingIcon.Building.HeavyWeaponPlatform, ["BtnSpreadTower"] = ShopBuildingIcon.Building.SpreadShooter,
		["BtnLongTower"] = ShopBuildingIcon.Building.LongRangeShooter, ["BtnStraightShooter"] = ShopBuildingIcon.Building.StraightShooter,
		["BtnEngineer"] = ShopBuildingIcon.Building.Engineer,
	};
	// objects a screen holds inside another field's object, so that hiding that one hides them: field -> holder field
	static readonly Dictionary<string, string> Holders = new Dictionary<string, string>
	{
		["btnFinishNow"] = "unitTrainingGroup", ["finishNowText"] = "unitTrainingGroup", ["totalTrainingTimeText"] = "unitTrainingGroup",
		["unlockableBuildings"] = "textUnlocks", ["unlockableUnits"] = "textUnlocks",
	};
	static readonly HashSet<string> Skip = new HashSet<string> { "effectBuildBoostTwirl", "audioClipPool", "buildingPurchaseInProgress", "screens", "splashScreens" };

	// a blank stand-in: the components its key's kind and the tables give, its named children, its own fields filled
	static GameObject Placeholder(string name, string key, Transform parent, Type type, string prefabKey = null, Type[] kind = null)
	{
		GameObject go = prefabKey != null ? Prefab(prefabKey) : Make(name, parent);
		go.name = name;
		var types = (kind ?? Kind(key)).ToList();
		if (Components.TryGetValue(name, out string[] extra) || Components.TryGetValue(key, out extra)) types.AddRange(extra.Select(GameType));
		if (key.StartsWith("uiBuildingSelectedType"))   // the panel's own class; LevelMax panels and those without one (Wall) are plainer
			types.Add(game.GetType("UIBuildingSelectedType" + key.Substring(22).Replace("LevelMax", "")) ?? typeof(UIBuildingSelectedTypeGeneric));
		if (type != typeof(GameObject)) types.Add(type);
		Add(go, types);
		if (Values.TryGetValue(name, out var value))
			foreach (Component c in go.GetComponents<Component>()) c.GetType().GetField(value.field)?.SetValue(c, value.value);
		if (!Children.TryGetValue(key, out string[] children) && types.Contains(typeof(tk2dUIItem))) children = new[] { "Text" };
		foreach (string child in children ?? new string[0])
			if (go.transform.FindChild(child) == null) Placeholder(child, child, go.transform, typeof(GameObject));
		Fill(go, prefabKey);
		if (go.GetComponent<UIShopButton>() is UIShopButton tile)   // a shop tile: title and icon on its face, info text on its back
		{
			tile.shopButtonTitle.transform.parent = tile.panelMain.transform;
			tile.infoText.transform.parent = tile.panelInfo.transform;
			if (ShopIcons.TryGetValue(name, out ShopBuildingIcon.Building icon))
				Make("Icon", tile.panelMain.transform, typeof(tk2dSprite), typeof(MeshRenderer), typeof(ShopBuildingIcon)).GetComponent<ShopBuildingIcon>().building = icon;
			if (name == "BtnEngineer") (tile.shopButtonTitleStringID, tile.infoTextStringID) = ("SHOP_Engineer_Title", "SHOP_Engineer_Info");
		}
		return go;
	}

	// the table key of a field: shop tiles share one, every gauge another
	static string Key(string field)
	{
		if (Regex.IsMatch(field, "^(items|boosts|shields|foods|metals|buildings|btnEngineer)$")) return "shop";
		if (Regex.IsMatch(field, "^gauge")) return "gauge";
		return field;
	}

	static void Fill(GameObject go, string prefabKey = null)
	{
		foreach (MonoBehaviour c in go.GetComponents<MonoBehaviour>())
			if (c.GetType().Assembly == game) FillFields(c, prefabKey);
	}

	static bool Fillable(Type t) =>
		t == typeof(GameObject) || (typeof(Component).IsAssignableFrom(t) && t != typeof(Transform) && (t.Assembly != game || t.Name.StartsWith("UI")));

	static void FillFields(MonoBehaviour c, string prefabKey)
	{
		string owner = c.GetType().Name;
		foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
		{
			if (Skip.Contains(f.Name)) continue;
			Type t = f.FieldType;
			if (t.IsArray && typeof(Object).IsAssignableFrom(t.GetElementType()) && Fillable(t.GetElementType()))
			{
				Array array = (Array)f.GetValue(c);
				Names.TryGetValue(owner + "." + f.Name, out string[] names);
				if (array == null)
				{
					array = Array.CreateInstance(t.GetElementType(), names?.Length ?? (Sizes.TryGetValue(f.Name, out int size) ? size : 0));
					f.SetValue(c, array);
				}
				for (int i = 0; i < array.Length; i++)
					if (!(array.GetValue(i) is Object o && o))
						array.SetValue(Value(f.Name, names != null ? names[i] : f.Name + i, c, t.GetElementType(), prefabKey), i);
				if (ShopStrings.TryGetValue(owner + "." + f.Name, out var ids))
					for (int i = 0; i < array.Length; i++)
					{
						UIShopButton tile = ((GameObject)array.GetValue(i)).GetComponent<UIShopButton>();
						tile.shopButtonTitleStringID = string.Format(ids.title, i + ids.first, (BuildingManager.BuildingType)i);
						tile.infoTextStringID = string.Format(ids.info, i + ids.first, (BuildingManager.BuildingType)i);
						if (tile is UIShopOreButton ore) ore.oreAmountIndex = (GameData.OreAmounts)(i + 1);
					}
			}
			else if (Fillable(t) && !(f.GetValue(c) is Object o && o))
				f.SetValue(c, Value(f.Name, f.Name == "btnEngineer" && c is ScreenShopBuilding ? "BtnEngineer" : f.Name, c, t, prefabKey));
		}
		foreach (var (field, holder) in Holders)
			if (c.GetType().GetField(holder)?.GetValue(c) is GameObject h)
			{
				object held = c.GetType().GetField(field).GetValue(c);
				foreach (GameObject go in held as GameObject[] ?? new[] { (GameObject)held }) go.transform.parent = h.transform;
			}
	}

	// the placeholder for one field value: in the scene under its owner, or a prefab for "...Prefab(s)" fields
	static object Value(string field, string name, MonoBehaviour owner, Type type, string prefabKey)
	{
		Transform parent = owner.transform;
		string key = Key(field);
		if (owner is ScreenShopAlienOre && field == "items") key = "oreshop";
		if (key == "shop" && owner.transform.FindChild("ScrollableWindow/Content") is Transform content) parent = content;
		if (Regex.IsMatch(field, "(?i)^(ui)?scrollable(Window|Content)$"))
		{
			Transform window = owner.transform.FindChild("ScrollableWindow") ?? Placeholder("ScrollableWindow", "ScrollableWindow", parent, typeof(GameObject)).transform;
			GameObject scroll = field.EndsWith("Window") ? window.gameObject : window.GetChild(0).gameObject;
			return type == typeof(GameObject) ? (object)scroll : Get(scroll, type) ?? scroll.AddComponent(type);
		}
		string assetKey = null;
		if (Regex.IsMatch(field, "Prefabs?$|^buildingCollectFoodIcon$"))
		{
			assetKey = (prefabKey ?? "Host/" + owner.name) + "/" + name;
			if (Resources.Load(assetKey) is GameObject built) return type == typeof(GameObject) ? (object)built : Get(built, type);
		}
		GameObject go = Placeholder(name, key, parent, type, assetKey);
		return type == typeof(GameObject) ? (object)go : Get(go, type);
	}

	static Component Get(GameObject go, Type type) => go.GetComponents<Component>().FirstOrDefault(type.IsInstanceOfType);
}

// The first script to reach GameSystems (a lazily created singleton that survives level loads). It asks once the
// level's objects have started, so GameManager has created the managers GameSystems.Start subscribes to.
public class SceneStart : MonoBehaviour
{
	void Start()
	{
		_ = GameSystems.Instance;
	}
}
