/*
 * Drives a shop button with two faces, a main panel and an info panel. Enable localises the title
 * and info text, hooks the info button to InfoButtonClicked and caches the button's material. It
 * then calls HideInfoPanel, which needs that cache, to show the main face. Clicking info plays a
 * sound and switches to the info face, sending an analytics event when the button sits in an
 * active boost shop.
 */
using UnityEngine;

public class UIShopButton : MonoBehaviour
{
    public string infoTextStringID = "dummy";
    public string shopButtonTitleStringID = "dummy";

    public GameObject shopButtonTitle;
    public GameObject infoButton;
    public GameObject panelMain;
    public GameObject panelInfo;
    public GameObject infoText;

    protected Material materialMainButton;

    public virtual void Enable()
    {
        // Show the info button
        UIShopInfoButton infoBtn = this.infoButton.GetComponent<UIShopInfoButton>();
        infoBtn.Enable( new UIShopInfoButton.InfoButtonClicked(this.InfoButtonClicked) );

        LocalisationManager loc = LocalisationManager.Instance;
        tk2dTextMesh textMesh = this.infoText.GetComponent<tk2dTextMesh>();
        textMesh.text = loc.GetString( this.infoTextStringID );
        textMesh.Commit();

        textMesh = this.shopButtonTitle.GetComponent<tk2dTextMesh>();
        textMesh.text = loc.GetString( this.shopButtonTitleStringID );
        textMesh.Commit();

        // Cache the material on the main button
        MeshRenderer meshRenderer = GetComponent<MeshRenderer>();
        // Reading material here gives the renderer its own instance, which HideInfoPanel puts back
        // later.
        this.materialMainButton = meshRenderer.material;

        HideInfoPanel();
    }

    public void Disable()
    {
        // Stop monitoring the info button
        UIShopInfoButton infoBtn = this.infoButton.GetComponent<UIShopInfoButton>();
        infoBtn.Disable();
    }

    protected void InfoButtonClicked()
    {
        // Play audio
        AudioManager audioMgr = AudioManager.Instance;
        audioMgr.PlayOnceOff( AudioManager.Sounds.Click, Vector3.zero );

        ShowInfoPanel();
    }

    protected void ShowInfoPanel()
    {
        tk2dSprite sprite = this.GetComponent<tk2dSprite>();
        // Switching the panel sprite marks the info face; HideInfoPanel switches it back.
        sprite.SetSprite( "UI_ShopPanel_02" );

        this.panelMain.SetActive(false);
        this.panelInfo.SetActive(true);
        this.infoButton.SetActive(false);

        // send analytics if are going to buy boost
        GameObject go = StructureController.Instance.GetScreen(ScreenShopBoost.screenName);
        if(go)
        {
            ScreenShopBoost screenShopBoost = go.GetComponentInChildren<ScreenShopBoost>();
            if(screenShopBoost && screenShopBoost.gameObject.activeSelf)
            {
                int boostCost = screenShopBoost.GetBoostItemCost(this.gameObject);
                // Only non-negative costs from ScreenShopBoost lead to an event, carrying the
                // localised title and the cost as text.
                if(boostCost >= 0)
                {
                    BusinessAnalyticsManager.Instance.SendCustomUserEvent("info", Singleton<GameSystems>.Instance.GetUserIdString(),
                                                                          string.Empty, LocalisationManager.Instance.GetString(shopButtonTitleStringID),
                                                                          "boost shop", string.Empty, boostCost.ToString());
                }
            }
        }
    }

    public void HideInfoPanel()
    {
        tk2dSprite sprite = this.GetComponent<tk2dSprite>();
        MeshRenderer meshRenderer = sprite.GetComponent<MeshRenderer>();

        sprite.SetSprite( "UI_ShopPanel_01" );
        // Puts back the material cached in Enable, so Enable must have run before this is called.
        meshRenderer.material = this.materialMainButton;

        this.panelMain.SetActive(true);
        this.panelInfo.SetActive(false);
        this.infoButton.SetActive(true);
    }

    public bool InfoPanelVisible
    {
        // Returns true while the info face is shown.
        get{ return this.panelInfo.activeSelf; }
    }
}
