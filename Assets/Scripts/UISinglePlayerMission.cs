/*
 * Sets up one campaign mission icon on the map from the player's saved campaign data. Initialise
 * decides whether the mission is unlocked, shows or hides the attack button, text box, allegiance
 * and lock icons, picks the frame sprite and fills in star ribbons. It also subscribes press,
 * release and the caller's click handler to the attack button. Finalise removes the same handlers,
 * so each Initialise should be matched by a Finalise before it runs again.
 */
using System;
using FallingSkies;
using FallingSkies.Constants;
using UnityEngine;

public class UISinglePlayerMission : MonoBehaviour
{
    public GameObject MissionFrame;
    public GameObject AllegianceIcon;
    public GameObject LockIcon;
    public GameObject[] Stars;
    public GameObject btnAttack;
    public GameObject textMissionName;
    public GameObject textBox;

    private Action<tk2dUIItem> attackButtonClicked;

    // -------------------------------------------------
    // Properties

    public int MissionNumber { get; private set; }

    // -------------------------------------------------
    private void Start()
    {

    }

    private void Update()
    {

    }

    public void Initialise(int missionNumber, Action<tk2dUIItem> attackButtonClicked, bool DebugUnlocked=false)
    {
        PlayerData playerData = Singleton<GameSystems>.Instance.playerData;
        var allegiance = playerData.allegiance;

        this.MissionNumber = missionNumber;
        this.attackButtonClicked = attackButtonClicked;

        // Determine the status of the mission (locked/unlocked)
        bool unlocked = (missionNumber == 1) || (playerData.aCampaignData[this.MissionNumber - 2].complete > 0);

        // Mission numbers start at 1. Mission 1 is always open, and mission n opens when entry
        // n-2, the previous mission, has complete above 0; for example, mission 3 checks index 1.
        // DebugUnlocked forces the mission open.
        if(DebugUnlocked)
            unlocked = true;

        // If unlocked, determine the number of stars to display
        int missionComplete = unlocked ? playerData.aCampaignData[this.MissionNumber - 1].complete : 0;

        // The localisation key is the mission number padded to two digits, so mission 7 gives
        // SP_base_07.
        if(this.textMissionName)
        {
            string missionName = string.Format("SP_base_{0:D2}", missionNumber);
            string fullMissionName = LocalisationManager.Instance.GetString(missionName);
            tk2dTextMesh textLabel = this.textMissionName.GetComponent<tk2dTextMesh>();
            textLabel.text = fullMissionName;
            textLabel.Commit();
        }

        if(this.btnAttack)
        {
            this.btnAttack.SetActive(unlocked);

            tk2dUIItem attackBtn = this.btnAttack.GetComponent<tk2dUIItem>();
            // Each call adds these handlers again, and Finalise removes one set.
            attackBtn.OnDownUIItem += Item_OnDownUIItem;
            attackBtn.OnUpUIItem += Item_OnUpUIItem;

            if(this.attackButtonClicked != null)
                attackBtn.OnClickUIItem += this.attackButtonClicked;
        }

        if(this.textBox)
        {
            this.textBox.SetActive(unlocked);
        }

        // Change the frame depending on unlocked status
        if(this.MissionFrame)
        {
            tk2dSprite missionFrame = this.MissionFrame.GetComponent<tk2dSprite>();
            string frameSprite = (unlocked) ? "UI_MapIconBase_01" : "UI_MapLockBase_01";
            missionFrame.SetSprite(frameSprite);
        }

        // Change the allegiance icon
        if(this.AllegianceIcon)
        {
            this.AllegianceIcon.SetActive(unlocked);

            tk2dSprite allegianceIcon = this.AllegianceIcon.GetComponent<tk2dSprite>();
            // Any allegiance other than Alien gets the human icon.
            string allegianceSprite = (allegiance == Allegiance.Alien) ? "UI_MapIconAlien_01" : "UI_MapIconHuman_01";
            allegianceIcon.SetSprite(allegianceSprite);
        }

        // Change the lock icon
        if(this.LockIcon)
        {
            this.LockIcon.SetActive(!unlocked);
        }

        // Change the star icons
        for(int i = 0; i < Stars.Length; i++)
        {
            if(this.Stars[i])
            {
                // Stars below the completion count get the first ribbon sprite. For example,
                // complete 2 with three stars fills stars 0 and 1 and leaves star 2 empty. Locked
                // missions count as 0.
                string starSprite = (i < missionComplete) ? "UI_AchiveRibbon_01" : "UI_AchiveRibbon_02";

                tk2dSprite starIcon = this.Stars[i].GetComponent<tk2dSprite>();
                starIcon.SetSprite(starSprite);
            }
        }
    }
    
    public void Finalise()
    {
        if(this.btnAttack)
        {
            tk2dUIItem attackBtn = this.btnAttack.GetComponent<tk2dUIItem>();
            attackBtn.OnDownUIItem -= Item_OnDownUIItem;
            attackBtn.OnUpUIItem -= Item_OnUpUIItem;

            if(this.attackButtonClicked != null)
                attackBtn.OnClickUIItem -= this.attackButtonClicked;
        }
    }

    void Item_OnUpUIItem(tk2dUIItem uiItem)
    {
        // On release, restores the attack button's original shaders recorded by its Torus/Brighten
        // UIShader.
        UIShader.Disable(uiItem.gameObject, "Torus/Brighten");   
    }

    void Item_OnDownUIItem(tk2dUIItem uiItem)
    {
        // While the attack button is held, it is brightened through its UIShader whose shader is
        // named Torus/Brighten.
        UIShader.Enable(uiItem.gameObject, "Torus/Brighten");   
    }
}
