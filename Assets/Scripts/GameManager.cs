using System.Collections;
using UnityEngine;

/// <summary>
/// Creates the shared managers from prefabs and exposes itself through the static Instance.
/// </summary>
public class GameManager : MonoBehaviour
{
    public GameObject 	achievementManagerPrefab;
	public GameObject 	goalManagerPrefab;
	public GameObject 	gameCenterManagerPrefab;
	public GameObject	localisationManagerPrefab;
	public GameObject	iapManagerPrefab;
	public GameObject 	uiHealthBarManagerPrefab;
	public GameObject 	effectManagerPrefab;
	public GameObject 	safeZoneManagerPrefab;
	public GameObject 	transitionManagerPrefab;
	public GameObject 	projectileManagerPrefab;
	public GameObject 	businessAnalyticsManagerPrefab;
	public GameObject 	apmetrixInterfacePrefab;
	public GameObject 	apmetrixWrapperPrefab;
	public GameObject 	notificationManagerPrefab;
	public GameObject 	millennialMediaPrefab;
	
	public static GameManager Instance { get; set; }

	void Awake ()
	{
		// Whichever GameManager wakes last becomes Instance, with no duplicate check.
		Instance = this;
	}

	void OnDestroy ()
	{
		// Cleared so callers see null rather than a destroyed object.
		Instance = null;
	}
	
	/// <summary>
	/// Each manager is created only when its Instance is null, so managers that already exist are
	/// not duplicated.
	/// </summary>
	void Start ()
	{
		// Achievement manager.
        if (AchievementManager.Instance == null)
        {
            Instantiate(achievementManagerPrefab);
        }
		// Goal manager.
        if (GoalManager.Instance == null)
        {
            Instantiate(goalManagerPrefab);
        }
		// Google play game services manager.
        if (GameCenterManager.Instance == null)
        {
            Instantiate(gameCenterManagerPrefab); 
        }
		// In app purchase manager.
		if (IAPManager.Instance == null)
		{
			Instantiate(iapManagerPrefab); 
		}
		// Localisation manager.
		if (LocalisationManager.Instance == null)
		{
			Instantiate(localisationManagerPrefab); 
		}
		// Ui health bar manager.
		if (UIHealthBarManager.Instance == null)
		{
			Instantiate(uiHealthBarManagerPrefab);
		}
		// Effect manager.
		if (EffectManager.Instance == null)
		{
			Instantiate(effectManagerPrefab);
			// Instantiate runs the new object's Awake immediately, so Instance can be read on the
			// next line. The manager is then placed at the world origin.
			EffectManager.Instance.transform.position = Vector3.zero;
			EffectManager.Instance.transform.rotation = Quaternion.identity;
		}
		// Safe zone manager.
		if (SafeZoneManager.Instance == null)
		{
			Instantiate(safeZoneManagerPrefab);
		}
		// Transition manager.
		if (TransitionManager.Instance == null)
		{
			Instantiate(transitionManagerPrefab);
		}	
		// Projectile manager.
		if (ProjectileManager.Instance == null)
		{
			Instantiate(projectileManagerPrefab);
		}	
		// Notification manager.
		if (NotificationManager.Instance == null)
		{
			Instantiate(notificationManagerPrefab);
		}
		// MillennialMedia.
		if (MillennialMedia.Instance == null)
		{
			Instantiate(millennialMediaPrefab);
		}
	}
	
	/// <summary>
	/// Coroutine to create business analytics manager.
	/// </summary>
	public IEnumerator CreateBusinessAnalyticsManager(string appVersion)
	{
		// Business analytics manager.
		if (BusinessAnalyticsManager.Instance == null)
		{	
			// Create business analytics manager for Apmetrix analytics.
			GameObject businessAnalyticsManager = (GameObject)Instantiate(businessAnalyticsManagerPrefab);
			
			// Create the apmetrix interface, it has a gameobject name restriction.
			GameObject apmetrixInterface = (GameObject)Instantiate(apmetrixInterfacePrefab);
			// Instantiate adds a "(Clone)" suffix, so the exact name is set again here.
			apmetrixInterface.name = "ApmetrixInterface";
			
			// Create apmetrix.
			GameObject apmetrixWrapper = (GameObject)Instantiate(apmetrixWrapperPrefab);
			// The name is reset here for the same reason as above.
			apmetrixWrapper.name = "ApmetrixWrapper";
			
			// Initialize business analytics manager.
			if (BusinessAnalyticsManager.Instance != null)
			{
				// Get apmetrix wrapper script.
				Apmetrix apmetrixObj = apmetrixWrapper.GetComponent<Apmetrix>();
				
				// Set apmetrix constants.
				int appDataset = 0;
				string appUnifier = "YOUR_APMETRIX_APP_UNIFIER";
			
				// Wait a frame for apmetrix scripts and gos to finish being initialised first.
				yield return null;
				
				// Initialise.
				BusinessAnalyticsManager.Instance.Initialize(apmetrixObj, appDataset, appVersion, appUnifier);
				// Reached only if the instantiated prefab set BusinessAnalyticsManager.Instance.
				// Otherwise the new objects stay uninitialised and no session starts.
				BusinessAnalyticsManager.Instance.CreateSession();
			}
		}
	}
}
