/*
 * Shows a localised notice with an uppercase title and OK button, and closes itself with a click
 * sound when the button is pressed. Enable sets the texts and subscribes the button's events;
 * Disable unsubscribes them.
 */
using UnityEngine;

public class ScreenHaveBeenAttacked : StructureScreen
{
    #region Fields
    public static string screenName = "ScreenHaveBeenAttacked";
    
    public tk2dTextMesh title;
    public tk2dTextMesh text;
    public tk2dTextMesh btnText;
    public GameObject   btnConfirm;   
    #endregion
    
    // Use this for initialization
    void Start () {

    }
    
    // Update is called once per frame
    void Update () {
    
    }

    public override void Enable ()
    {
        // The title and button label are uppercased after lookup; the body text keeps its
        // localised casing.
        title.text = LocalisationManager.Instance.GetString("ScreenHaveBeenAttacked_Title").ToUpper();
        title.Commit();
        
        text.text = LocalisationManager.Instance.GetString("ScreenHaveBeenAttacked_Text");
        text.Commit();

        btnText.text = LocalisationManager.Instance.GetString("screen_prompt_ok").ToUpper();
        btnText.Commit();

        InitialiseEvents();
    }

    public override void Disable ()
    {
        FinaliseEvents();
    }

    private void InitialiseEvents ()
    {
        // When no button is assigned, the label's parent object is used as the button, which must
        // carry a tk2dUIItem.
        if (!btnConfirm)
        {
            btnConfirm = btnText.transform.parent.gameObject;
        }

        btnConfirm.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
        btnConfirm.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
        btnConfirm.GetComponent<tk2dUIItem>().OnClick += BtnConfirm_OnClick;
    }

    private void FinaliseEvents ()
    {
        // Relies on btnConfirm as set in InitialiseEvents, so when the field was left unassigned
        // Disable needs a prior Enable.
        btnConfirm.GetComponent <tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
        btnConfirm.GetComponent <tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
        btnConfirm.GetComponent <tk2dUIItem>().OnClick -= BtnConfirm_OnClick;
    }

    private void Item_OnDownUIItem(tk2dUIItem uiItem)
    {
        UIShader.Enable(uiItem.gameObject);
    }

    private void Item_OnUpUIItem(tk2dUIItem uiItem)
    {
        UIShader.Disable(uiItem.gameObject);
    }

    private void BtnConfirm_OnClick()
    {
        AudioManager.Instance.PlayOnceOff (AudioManager.Sounds.Click);
        // Closes this screen by popping it from the full screen stack after the click sound
        // starts.
        StructureController.Instance.PopFullScreen();

    }

}
