/*
 * A shop button for ore packs. Its Enable differs from the base only in filling the info text's
 * format string with the ore amount, looked up in shopOreData by oreAmountIndex.
 */
using UnityEngine;

public class UIShopOreButton : UIShopButton 
{
    public GameData.OreAmounts oreAmountIndex;
    
    public override void Enable()
    {
        // Show the info button
        UIShopInfoButton infoBtn = this.infoButton.GetComponent<UIShopInfoButton>();
        infoBtn.Enable( new UIShopInfoButton.InfoButtonClicked(this.InfoButtonClicked) );

        GameSystems gameSystems = Singleton<GameSystems>.Instance;
        LocalisationManager loc = LocalisationManager.Instance;
        tk2dTextMesh textMesh = this.infoText.GetComponent<tk2dTextMesh>();
        // For example, a localised string "{0} ore" and an amount of 500 give "500 ore".
        textMesh.text = string.Format( loc.GetString( this.infoTextStringID ), gameSystems.gameData.shopOreData[ (int)this.oreAmountIndex ].amount );
        textMesh.Commit();

        textMesh = this.shopButtonTitle.GetComponent<tk2dTextMesh>();
        textMesh.text = loc.GetString( this.shopButtonTitleStringID );
        textMesh.Commit();

        // Cache the material on the main button
        MeshRenderer meshRenderer = GetComponent<MeshRenderer>();
        this.materialMainButton = meshRenderer.material;
        
        HideInfoPanel();
    } 
}
