/*
 * Displays a localised title, an Android purchase message and a Continue button, then on Continue
 * swaps this full screen for ScreenStory. Enable fills the texts, hooks the button's click, press
 * and release events and opens the transition manager if one exists; Disable removes the same
 * handlers. Pressing the button brightens it with the Torus/Brighten shader until it is released.
 */
using UnityEngine;

public class ScreenInAppPurchasesMsg : StructureScreen
{
    public static string screenName = "ScreenInAppPurchasesMsg";

    #region Fields
    public GameObject           TitleText;
    public GameObject           MessageText;
    public GameObject           ContinueButton;

    #endregion

    #region Private Functions
    void Start()
    {
        // Runs once when the object starts, separately from Enable.
        AudioManager.Instance.SetCurrentMusicTrack(AudioManager.MusicTracks.Main, false, 120.0f);
    }

    private void InitialiseElements()
    {
        tk2dTextMesh textMesh;

        if (MessageText)
        {
            // The Android message key is used unconditionally here.
            var message = LocalisationManager.Instance.GetString("Screen_IAP_Msg_Android");
            textMesh = MessageText.GetComponent<tk2dTextMesh>();
            textMesh.text = message;
            textMesh.Commit();
        }

        if (TitleText)
        {
            textMesh = TitleText.GetComponent<tk2dTextMesh>();
            textMesh.text = LocalisationManager.Instance.GetString("Screen_IAP_Title");
            textMesh.Commit();
        }

        if (ContinueButton)
        {
            // The button label is read from the first child; a button with no children would throw
            // at GetChild(0).
            textMesh = ContinueButton.transform.GetChild(0).GetComponent<tk2dTextMesh>();
            textMesh.text = LocalisationManager.Instance.GetString("Screen_IAP_Button_Continue");
            textMesh.Commit();
        }
    }

    private void InitialiseEvents()
    {
        if (ContinueButton)
        {
            tk2dUIItem button = ContinueButton.GetComponent<tk2dUIItem>();
            // Uses the parameterless OnClick, while press and release use the per-item events that
            // pass the sender to the shader handlers.
            button.OnClick += BtnContinue_OnClick;
            button.OnUpUIItem += Item_OnUpUIItem;
            button.OnDownUIItem += Item_OnDownUIItem;
        }
    }

    private void FinaliseEvents()
    {
        if (ContinueButton)
        {
            tk2dUIItem button = ContinueButton.GetComponent<tk2dUIItem>();
            button.OnClick -= BtnContinue_OnClick;
            button.OnUpUIItem -= Item_OnUpUIItem;
            button.OnDownUIItem -= Item_OnDownUIItem;
        }
    }
    #endregion

    #region Public Functions
    public override void Enable()
    {
        InitialiseElements();
        InitialiseEvents();

        TransitionManager transitionManager = TransitionManager.Instance;
        // The null check lets the screen open when no transition manager exists.
        if (transitionManager != null)
        {
            transitionManager.Open();
        }
    }

    public override void Disable()
    {
        FinaliseEvents();
    }
    #endregion

    #region Private Functions
    private void BtnContinue_OnClick()
    {
        //Play sound
        AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click);

        // Transition to the next screen
        StructureController.Instance.PopFullScreen();
        // The pop comes first, so ScreenStory is pushed after this screen has been removed.
        StructureController.Instance.PushFullScreen("ScreenStory");
    }

    private void Item_OnUpUIItem(tk2dUIItem uiItem)
    {
        // Press and release toggle the same shader name, so the button stays brightened only while
        // held.
        UIShader.Disable( uiItem.gameObject, "Torus/Brighten");
    }

    private void Item_OnDownUIItem(tk2dUIItem uiItem)
    {
        UIShader.Enable ( uiItem.gameObject, "Torus/Brighten");
    }
    #endregion
}
