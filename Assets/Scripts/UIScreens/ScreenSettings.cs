/*
 * Drives a settings screen that toggles music and sound effects and can roll a scrolling list of
 * credits. Enable hooks up the button events and builds a clipped camera over the scrollable
 * window, then restores the audio toggles from PlayerPrefs; Disable undoes both steps in reverse
 * order. Awake parses the credits text asset once into rows of comma-separated fields. The credits
 * button swaps the settings group for the credits group and starts the roll. While the credits
 * group is active, each frame scrolls the content upward, spawns one row every 0.15 seconds,
 * destroys rows that have passed the top, and returns to settings when the rows run out or a touch
 * begins.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;

public class ScreenSettings : StructureScreen
{
    /// <summary>
    /// Indexes into creditObjectPrefabs, so that array must hold the Company, Title, Person and
    /// Sprite prefabs in this order; Count is the number of kinds, 4.
    /// </summary>
    public enum CreditObjectPrefab
    {
        Company = 0,
        Title,
        Person,
        Sprite,
        Count,
    }

    /// <summary>
    /// One spawned credit row paired with the vertical gap left below it, which UpdateCredits
    /// subtracts from the row's y when deciding whether it has scrolled out of view.
    /// </summary>
    private struct CreditObject
    {
        public GameObject creditObject;
        public float sizeY;
    }

    public static string screenName = "ScreenSettings";
    /* START PRAGMARK: GameObjects */
    public GameObject btnMusicOn;
    public GameObject btnMusicOff;
    public GameObject btnSfxOn;
    public GameObject btnSfxOff;
    public GameObject btnCreditsPlay;
    public GameObject settingsGroup;
    public GameObject creditsGroup;
    public GameObject scrollableWindow;
    public GameObject scrollableContent;
    public GameObject settingsTitle;
    public GameObject settingsUserID;
    public GameObject settingsVersion;
    /// <summary>
    /// Looked up by CreditObjectPrefab value in AddCredit.
    /// </summary>
    public GameObject[] creditObjectPrefabs;
    /// <summary>
    /// Each row has a first field naming its kind (Company, Title, Person, Sprite or LineBreak) and
    /// a second field holding the text or sprite name; rows are split on carriage returns only.
    /// </summary>
    public TextAsset credits;

    private GameObject windowCamera;
    /* END PRAGMARK: GameObjects */

    /* START PRAGMARK: Variables */
    private string[] creditLines;
    /// <summary>
    /// Parsed rows with at least one field, in file order; creditLineIndex is the next row
    /// AddCredit will consume.
    /// </summary>
    private List<string[]> creditLineList;
    private int creditLineIndex;
    /// <summary>
    /// World units per second that the credits content rises.
    /// </summary>
    public float creditsScrollSpeed = 100.0f;
    /// <summary>
    /// Fractional scroll carried between frames, since only whole units are applied to the content.
    /// </summary>
    private float creditsScrollAmount;
    private Vector3 scrollableContentStartPosition;
    private Vector3 creditObjectPosition;
    /// <summary>
    /// Seconds accumulated toward the next 0.15 second spawn.
    /// </summary>
    private float creditSpawnTime;
    /// <summary>
    /// Gap to leave below the most recent row before placing the next one; LineBreak rows add to
    /// it.
    /// </summary>
    private float lastCreditOffsetY;
    private List<CreditObject> creditObjectList;
    /* END PRAGMARK: Variables */

    /* START PRAGMARK: Unity Functions */
    private void Awake()
    {
        // Credits
        creditLines = credits.text.Split('\r');
        // Lines that yield no fields, such as an empty trailing line or one holding only a
        // leftover newline, give an empty array and are dropped here rather than becoming credit
        // rows.
        creditLineList = new List<string[]>();
        foreach (string line in creditLines)
        {
            string[] values = SplitCsvLine(line);

            if (values.Length > 0)
                creditLineList.Add(values);
        }

        // Recorded once so every credits roll starts the content from the same place.
        scrollableContentStartPosition = scrollableContent.transform.position;
        creditObjectList = new List<CreditObject>();
    }

    private void Update()
    {
        UpdateCredits();
    }
    /* END PRAGMARK: Unity Functions */

    /* START PRAGMARK: Public Functions */
    public override void Enable()
    {
        // Events are hooked up before the elements are set up; Disable tears down in the opposite
        // order.
        InitialiseEvents();
        InitialiseElements();
    }

    public override void Disable()
    {
        FinaliseElements();
        FinaliseEvents();
    }
    /* END PRAGMARK: Public Functions */

    /* START PRAGMARK: Private Functions */
    private void InitialiseEvents()
    {
        // Music On
        UIShader.CacheMaterials(btnMusicOn);

        // Every button shares the same press and release handlers for the highlight effect and has
        // its own click handler; each subscription must be matched in FinaliseEvents or the
        // handlers would stack up on each Enable.
        btnMusicOn.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
        btnMusicOn.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
        btnMusicOn.GetComponent<tk2dUIItem>().OnClick += BtnMusicOn_OnClick;

        // Music Off
        UIShader.CacheMaterials(btnMusicOff);

        btnMusicOff.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
        btnMusicOff.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
        btnMusicOff.GetComponent<tk2dUIItem>().OnClick += BtnMusicOff_OnClick;

        // Sfx On
        UIShader.CacheMaterials(btnSfxOn);

        btnSfxOn.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
        btnSfxOn.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
        btnSfxOn.GetComponent<tk2dUIItem>().OnClick += BtnSfxOn_OnClick;

        // Sfx Off
        UIShader.CacheMaterials(btnSfxOff);

        btnSfxOff.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
        btnSfxOff.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
        btnSfxOff.GetComponent<tk2dUIItem>().OnClick += BtnSfxOff_OnClick;

        // Credits Play
        UIShader.CacheMaterials(btnCreditsPlay);

        btnCreditsPlay.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
        btnCreditsPlay.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
        btnCreditsPlay.GetComponent<tk2dUIItem>().OnClick += BtnCreditsPlay_OnClick;
    }

    /// <summary>
    /// Removes exactly the handlers added in InitialiseEvents, so repeated Enable/Disable cycles
    /// leave each event with a single subscription.
    /// </summary>
    private void FinaliseEvents()
    {
        // Music On
        btnMusicOn.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
        btnMusicOn.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
        btnMusicOn.GetComponent<tk2dUIItem>().OnClick -= BtnMusicOn_OnClick;

        // Music Off
        btnMusicOff.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
        btnMusicOff.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
        btnMusicOff.GetComponent<tk2dUIItem>().OnClick -= BtnMusicOff_OnClick;

        // Sfx On
        btnSfxOn.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
        btnSfxOn.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
        btnSfxOn.GetComponent<tk2dUIItem>().OnClick -= BtnSfxOn_OnClick;

        // Sfx Off
        btnSfxOff.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
        btnSfxOff.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
        btnSfxOff.GetComponent<tk2dUIItem>().OnClick -= BtnSfxOff_OnClick;

        // Credits Play
        btnCreditsPlay.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
        btnCreditsPlay.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
        btnCreditsPlay.GetComponent<tk2dUIItem>().OnClick -= BtnCreditsPlay_OnClick;
    }

    /// <summary>
    /// Creates a fresh window camera on each Enable, which FinaliseElements destroys, then restores
    /// the audio toggles and resets the screen to its settings view.
    /// </summary>
    private void InitialiseElements()
    {
        // Scrollable Window
        UIScrollableWindow scrollable = scrollableWindow.GetComponent<UIScrollableWindow>();
        scrollable.RefreshWindow();

        // Create a camera stack
        BoxCollider container = scrollableWindow.GetComponent<BoxCollider>();
        // The new camera copies its configuration from the camera tagged tk2dCameraUI, so that
        // tagged object must exist when the screen is enabled.
        GameObject cameraUIObject=GameObject.FindWithTag("tk2dCameraUI");
        windowCamera = new GameObject("WindowCamera");
        windowCamera.AddComponent<Camera>();
        tk2dCamera newCam = windowCamera.AddComponent<tk2dCamera>();
        tk2dCamera baseCam = cameraUIObject.GetComponent<tk2dCamera>();
        
        // The viewport spans the full screen width and the window collider's height, starting at
        // the collider's bottom edge; for a window centred at y 100 with a collider 400 high, the
        // region begins at y -100 and is 400 tall.
        Vector4 region = new Vector4(baseCam.ScreenExtents.x,
                scrollableWindow.transform.position.y - container.size.y*0.5f,
                baseCam.ScreenExtents.width, container.size.y);

        newCam.InheritConfig = cameraUIObject.GetComponent<tk2dCamera>();
        // Clearing only depth and drawing only the Window layer, one step above its previous
        // depth, lets this camera paint the clipped scroll content over the main UI without
        // erasing it.
        newCam.CameraSettings.clearFlags = CameraClearFlags.Depth;
        newCam.CameraSettings.cullingMask = 1<<LayerMask.NameToLayer("Window");
        newCam.CameraSettings.depth= newCam.CameraSettings.depth+1;
        newCam.viewportClippingEnabled=true;
        newCam.CameraSettings.nearClipPlane = -10;
        newCam.viewportRegion = region;

        // Music
        int musicEnabled = PlayerPrefs.GetInt("Music", 1);
        // A missing key reads as 1, so music and sound both start enabled on first run; the Set
        // calls below also write the values back.
        int soundEnabled = PlayerPrefs.GetInt("Sfx", 1);

        SetMusicEnabled(!(0 == musicEnabled));
        SetSfxEnabled(!(0 == soundEnabled));

        // Credits Scrolling
        settingsGroup.SetActive(true);
        // Credits are hidden on every Enable, which also stops UpdateCredits from doing any work.
        creditsGroup.SetActive(false);

        SetSettingsTitleString("UI_AdjustGameSettings");

        tk2dTextMesh textMesh = settingsUserID.GetComponent<tk2dTextMesh>();
        textMesh.text = string.Format("{0}", Singleton<GameSystems>.Instance.playerData.userId);
        textMesh.Commit();

        textMesh = settingsVersion.GetComponent<tk2dTextMesh>();
        textMesh.text = Singleton<GameSystems>.Instance.version;
        textMesh.Commit();
    }

    private void FinaliseElements()
    {
        GameObject.Destroy(windowCamera);
    }

    private void Item_OnDownUIItem(tk2dUIItem uiItem)
    {
        // Pressing keeps a monochrome look by swapping to its brightened monochrome variant;
        // otherwise plain brightening is applied. Item_OnUpUIItem reverses whichever choice was
        // made.
        if (UIShader.IsActiveShader(uiItem.gameObject, "Torus/Monochrome"))
        {
            UIShader.Enable(uiItem.gameObject, "Torus/BrightenMonochrome");
        }
        else
        {
            UIShader.Enable(uiItem.gameObject, "Torus/Brighten");
        }
    }

    private void Item_OnUpUIItem(tk2dUIItem uiItem)
    {
        if (UIShader.IsActiveShader(uiItem.gameObject, "Torus/BrightenMonochrome"))
        {
            UIShader.Enable(uiItem.gameObject, "Torus/Monochrome");
        }
        else
        {
            UIShader.Disable(uiItem.gameObject, "Torus/Brighten");
        }
    }

    private void BtnMusicOn_OnClick()
    {
        // The On button is shown only while music is enabled, so clicking it turns music off; the
        // click sound is requested after the change.
        SetMusicEnabled(false);

        AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
    }

    private void BtnMusicOff_OnClick()
    {
        SetMusicEnabled(true);

        AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
    }

    private void BtnSfxOn_OnClick()
    {
        SetSfxEnabled(false);
    }

    private void BtnSfxOff_OnClick()
    {
        // Sound is re-enabled before the click is requested, so the click plays under the new
        // setting.
        SetSfxEnabled(true);

        AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
    }

    private void BtnCreditsPlay_OnClick()
    {
        settingsGroup.SetActive(false);
        creditsGroup.SetActive(true);

        StartCreditsRolling();
    }

    private void SetMusicEnabled(bool enabled)
    {
        // Shows exactly one button of the pair, so the visible button reflects the current state
        // and acts as its toggle.
        btnMusicOn.SetActive(enabled);
        btnMusicOff.SetActive(!enabled);

        // Write preferences
        PlayerPrefs.SetInt("Music", (enabled ? 1 : 0));

        // The preference and the AudioManager flag are updated together, so the next Enable
        // restores the same state.
        AudioManager.Instance.MusicEnabled = enabled;
    }

    private void SetSfxEnabled(bool enabled)
    {
        btnSfxOn.SetActive(enabled);
        btnSfxOff.SetActive(!enabled);
        
        PlayerPrefs.SetInt("Sfx", (enabled ? 1 : 0));
		
		AudioManager.Instance.SoundEnabled = enabled;
    }

    private void StartCreditsRolling()
    {
        SetSettingsTitleString("UI_Credits");

        // Resets the content, spawn position and counters so a second roll starts from the
        // beginning; the first row is added at once rather than after 0.15 seconds.
        scrollableContent.transform.position = scrollableContentStartPosition;
        creditObjectPosition = scrollableContentStartPosition;
        creditsScrollAmount = 0.0f;
        creditSpawnTime = 0.0f;
        creditLineIndex = 0;
        lastCreditOffsetY = 0.0f;

        AddCredit();
    }

    private void AddCredit()
    {
        tk2dTextMesh textMesh;
        GameObject creditObject = null;

        // Once every row has been consumed this returns without doing anything, which lets
        // UpdateCredits keep calling it after the end.
        if (creditLineIndex >= creditLineList.Count)
            return;

        string[] creditLine = creditLineList[creditLineIndex];

        // Update Y position
        if (creditObjectList.Count > 0)
        {
            // Each new row sits below the last live row by the current gap; if no rows are live,
            // including after earlier ones were culled, it goes back to the window's lower extent.
            // Example: a Person row at y -300 (gap 50) followed by a LineBreak (gap 130) places
            // the next row at -430.
            creditObjectPosition.y = creditObjectList[creditObjectList.Count - 1].creditObject.transform.position.y - lastCreditOffsetY;
        }
        else
        {
            Bounds perspectiveBounds = scrollableWindow.collider.bounds;

            creditObjectPosition.y = -perspectiveBounds.extents.y;
        }

        // Create game object
        if (string.Compare(creditLine[0], "Company") == 0) // Company
        {
            // Company, Title and Person rows need a second field for their text; each is parented
            // to the scrollable content at its spawn position so it scrolls with it, and each sets
            // the gap for the following row (80, 60 and 50 units).
            creditObject = GameObject.Instantiate(creditObjectPrefabs[(int)CreditObjectPrefab.Company], creditObjectPosition, Quaternion.identity) as GameObject;

            if (creditObject != null)
            {
                textMesh = creditObject.GetComponent<tk2dTextMesh>();
                textMesh.text = creditLine[1];
                textMesh.Commit();

                creditObject.transform.parent = scrollableContent.transform;
                creditObject.SetActive(true);

                lastCreditOffsetY = 80.0f;
            }
        }
        else if (string.Compare(creditLine[0], "Title") == 0) // Title
        {
            creditObject = GameObject.Instantiate(creditObjectPrefabs[(int)CreditObjectPrefab.Title], creditObjectPosition, Quaternion.identity) as GameObject;

            if (creditObject != null)
            {
                textMesh = creditObject.GetComponent<tk2dTextMesh>();
                textMesh.text = creditLine[1];
                textMesh.Commit();

                creditObject.transform.parent = scrollableContent.transform;
                creditObject.SetActive(true);

                lastCreditOffsetY = 60.0f;
            }
        }
        else if (string.Compare(creditLine[0], "Person") == 0) // Person
        {
            creditObject = GameObject.Instantiate(creditObjectPrefabs[(int)CreditObjectPrefab.Person], creditObjectPosition, Quaternion.identity) as GameObject;

            if (creditObject != null)
            {
                textMesh = creditObject.GetComponent<tk2dTextMesh>();
                textMesh.text = creditLine[1];
                textMesh.Commit();

                creditObject.transform.parent = scrollableContent.transform;
                creditObject.SetActive(true);

                lastCreditOffsetY = 50.0f;
            }
        }
        else if (string.Compare(creditLine[0], "Sprite") == 0) // Sprite
        {
            creditObject = GameObject.Instantiate(creditObjectPrefabs[(int)CreditObjectPrefab.Sprite], creditObjectPosition, Quaternion.identity) as GameObject;

            if (creditObject != null)
            {
                tk2dSprite sprite = creditObject.GetComponent<tk2dSprite>();
                sprite.SetSprite(creditLine[1]);

                creditObject.transform.parent = scrollableContent.transform;
                creditObject.SetActive(true);

                // A sprite row's gap is half its bounds height, taken after the sprite has been
                // set.
                lastCreditOffsetY = sprite.GetBounds().extents.y;
            }
        }
        else if (string.Compare(creditLine[0], "LineBreak") == 0)
        {
            // LineBreak creates no object but widens the gap before the next row; rows of an
            // unrecognised kind also create nothing, yet they still advance the index below.
            lastCreditOffsetY += 80.0f;
        }

        // Add the credit object to the list
        if(creditObject != null)
        {
            CreditObject newCreditObject = new CreditObject();

            newCreditObject.creditObject = creditObject;
            // sizeY snapshots the gap at this moment, so a later LineBreak does not change it.
            newCreditObject.sizeY = lastCreditOffsetY;

            creditObjectList.Add(newCreditObject);
        }

        // Increase level index
        creditLineIndex++;
    }

    private void UpdateCredits()
    {
        // Runs every frame but does nothing unless the credits are showing.
        if (!creditsGroup.activeSelf)
            return;

        // Get delta time
        float dt = Time.deltaTime;

        // Scroll credit objects
        bool outputComplete = false;

        // Only whole units are moved and the remainder is carried; at speed 100 and a 0.016 s
        // frame, 1.6 accumulates, the content rises 1 unit, and 0.6 carries over to the next
        // frame.
        creditsScrollAmount += creditsScrollSpeed * dt;

        if (creditsScrollAmount >= 1.0f)
        {
            Vector3 position = scrollableContent.transform.position;

            float scrollAmount = Mathf.FloorToInt(creditsScrollAmount);
            position.y += scrollAmount;

            scrollableContent.transform.position = position;

            creditsScrollAmount -= scrollAmount;
        }

        // Add credit lines
        creditSpawnTime += dt;

        // At most one row spawns per frame; subtracting 0.15 rather than resetting to zero keeps
        // the overshoot for the next interval.
        if (creditSpawnTime >= 0.15f)
        {
            creditSpawnTime -= 0.15f;

            AddCredit();
        }

        // Destroy game objects which have moved out of view of the camera
        Bounds perspectiveBounds = scrollableWindow.collider.bounds;
        CreditObject creditObject;
        int objectCount = creditObjectList.Count;
        // The cull line sits 30 units above the window's top edge; a row is removed once its y
        // minus its own gap reaches that line.
        float offsetY = perspectiveBounds.extents.y + 30.0f;
        float perspectiveY = scrollableWindow.transform.position.y + offsetY;

        // After a removal, i and objectCount are stepped back so the element that slid into slot i
        // is still checked.
        for (int i = 0; i < objectCount; i++)
        {
            creditObject = creditObjectList[i];

            if (creditObject.creditObject.transform.position.y - creditObject.sizeY >= perspectiveY)
            {
                creditObjectList.RemoveAt(i);
                GameObject.DestroyObject(creditObject.creditObject);

                objectCount--;
                i--;
            }
            else
            {
                creditObjectList[i] = creditObject;
            }
        }

        // If finished rolling the display then reset
        if (creditLineIndex >= creditLineList.Count - 1 && objectCount == 0)
        {
            // The roll ends once the index is at or past the last row's position and nothing
            // remains on screen, or when the first touch begins this frame.
            outputComplete = true;
        }

        if (Input.touchCount > 0)
        {
            Touch touch = Input.touches[0];

            if (touch.phase == TouchPhase.Began)
            {
                outputComplete = true;
            }
        }

        if (outputComplete)
        {
            // Destroy credit objects until the list is empty
            objectCount = creditObjectList.Count;

            // Ending destroys every remaining row, then returns to the settings view and its
            // title.
            for (int i = 0; i < objectCount; i++)
            {
                creditObject = creditObjectList[i];

                GameObject.DestroyObject(creditObject.creditObject);
            }

            creditObjectList.Clear();
            creditObjectList.TrimExcess();

            settingsGroup.SetActive(true);
            creditsGroup.SetActive(false);

            SetSettingsTitleString("UI_AdjustGameSettings");
        }
    }

    private void SetSettingsTitleString(string stringID)
    {
        tk2dTextMesh textMesh = settingsTitle.GetComponent<tk2dTextMesh>();
                
        // The id is a localisation key, resolved through LocalisationManager each time the title
        // changes.
        textMesh.text = LocalisationManager.Instance.GetString(stringID);
        textMesh.Commit();
    }

    private string[] SplitCsvLine(string line)
    {
        // Each match yields one field from group x, the only capturing group under ExplicitCapture
        // and hence Groups[1]. A field is an empty one before a comma, a double-quoted value whose
        // doubled quotes are kept as they are, or a run of characters other than commas and line
        // breaks. For example, a,,"b,c" gives a, an empty string and b,c.
        string pattern = @"(((?<x>(?=[,]+))|""(?<x>([^""]|"""")+)""|(?<x>[^,\r\n]+)),?)";

        return (from Match m in Regex.Matches(line, pattern, RegexOptions.ExplicitCapture) select m.Groups[1].Value).ToArray();
    }
    /* END PRAGMARK: Private Functions */
}
