using UnityEngine;
using System;

/// <summary>
/// Intro story screen; Play leads on to race selection.
/// </summary>
public class ScreenStory : StructureScreen
{
    public static string screenName = "ScreenStory";

    public GameObject StoryText;
    public GameObject Title;

    public GameObject PlayButton;


    // Use this for initialization
    void Start ()
    {
        // Play music
        AudioManager.Instance.SetCurrentMusicTrack(AudioManager.MusicTracks.Main, false, 120f);
    }

    void InitialiseElements()
    {
        // set the story text
        if (StoryText)
        {
            string story = LocalisationManager.Instance.GetString("GameIntro_Story");
            tk2dTextMesh textMesh = StoryText.GetComponent<tk2dTextMesh>();
            textMesh.text = story;
            textMesh.Commit();
        }

        if (Title)
        {
            tk2dTextMesh textMesh = Title.GetComponent<tk2dTextMesh>();
            textMesh.text = LocalisationManager.Instance.GetString("Screen_IAP_Title");
            textMesh.Commit();
        }
    }

    void InitialiseEvents()
    {
        // Setup Play Button
        if (PlayButton)
        {
            tk2dUIItem uiItem = PlayButton.GetComponent<tk2dUIItem>();
            uiItem.OnClick += new Action(BtnPlay_OnClick);
            uiItem.OnUpUIItem += new Action<tk2dUIItem>(Item_OnUpUIItem);
            uiItem.OnDownUIItem += new Action<tk2dUIItem>(Item_OnDownUIItem);
        }
    }

    void FinaliseEvents()
    {
        // Clear Play Button
        if (PlayButton)
        {
            tk2dUIItem uiItem = PlayButton.GetComponent<tk2dUIItem>();
            uiItem.OnClick -= new Action(BtnPlay_OnClick);
            uiItem.OnUpUIItem -= new Action<tk2dUIItem>(Item_OnUpUIItem);
            uiItem.OnDownUIItem -= new Action<tk2dUIItem>(Item_OnDownUIItem);
        }
    }

    /// <summary>
    /// Text is filled before subscribing. Disable only removes the handlers, so the text stays
    /// until the next Enable overwrites it.
    /// </summary>
    public override void Enable()
    {
        // Setup any gui element data that may have changed from the last time the screen was popped
        InitialiseElements();
        // Setup our event subscriptions
        InitialiseEvents();
    }

    public override void Disable()
    {
        // End our event subscription
        FinaliseEvents();
    }

    void BtnPlay_OnClick()
    {
        // Play sound
        AudioManager audio = AudioManager.Instance;
        audio.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);

        // Change to the race select screen
        StructureController.Instance.PopFullScreen();
        StructureController.Instance.PushFullScreen("ScreenRaceSelect");
    }

    /// <summary>
    /// Press feedback uses the Torus/Brighten shader, named on both enable and disable so the same
    /// effect is removed.
    /// </summary>
    void Item_OnUpUIItem(tk2dUIItem uiItem)
    {
        // Invoke the event
        UIShader.Disable(uiItem.gameObject, "Torus/Brighten");
    }

    void Item_OnDownUIItem(tk2dUIItem uiItem)
    {
        // Invoke the event
        UIShader.Enable(uiItem.gameObject, "Torus/Brighten");
    }

}
