/// <summary>
/// Shows a yes/no prompt before entering a shop, writing the caller's title, message and button
/// label into the text meshes beside the confirm button. Enable hooks press-highlight and click
/// handlers onto both buttons, and Disable unhooks them and drops the stored action. Exit closes
/// the prompt. Confirm runs the stored action, or, when there is none, a static fallback that
/// returns to the HUD and opens the shop and then its alien-ore screen. Because Disable clears the
/// action, reopening without calling InitialiseElements again makes confirm use that fallback.
/// </summary>
public class ScreenConfirmEnterShop : StructureScreen
{
  public static string screenName = "ScreenConfirmEnterShop";
  public UnityEngine.GameObject btnExit;
  public UnityEngine.GameObject btnConfirm;
  private System.Action onConfirm;
  /// <summary>
  /// Fallback confirm action: it clears back to the HUD first, then pushes the shop screen and then
  /// the alien-ore screen in that order.
  /// </summary>
  public static void OnConfirmCallback_ScreenShopAlienOre()
  {
    StructureController.Instance.PopToHUD();
    StructureController.Instance.PushFullScreen(ScreenShop.screenName);
    StructureController.Instance.PushFullScreen(ScreenShopAlienOre.screenName);
  }
  public void InitialiseElements(string title, string message, string buttonText, System.Action onConfirm, UnityEngine.GameObject parent, bool allowExit)
  {
    this.onConfirm = onConfirm;
    // The text meshes are siblings of the confirm button. Children named Title, Text and Button
    // get the title, message and button label, and any other child keeps its current text.
    UnityEngine.Transform panel = this.btnConfirm.transform.parent;
    for (int i = 0; i < panel.childCount; i++)
    {
      UnityEngine.GameObject child = panel.GetChild(i).gameObject;
      tk2dTextMesh textMesh = child.GetComponentInChildren<tk2dTextMesh>();
      // A child with no text mesh anywhere beneath it is skipped.
      if (textMesh == null) continue;
      textMesh.text = child.name == "Title" ? title : child.name == "Text" ? message : child.name == "Button" ? buttonText : textMesh.text;
      textMesh.Commit();
    }
  }
  public override void Enable()
  {
    this.InitialiseEvents();
  }
  public override void Disable()
  {
    this.FinaliseEvents();
    // Without this, a later confirm would run the action from an earlier opening. After this the
    // fallback applies until InitialiseElements sets a new action.
    this.onConfirm = null;
  }
  private void InitialiseEvents()
  {
    this.btnExit.GetComponent<tk2dUIItem>().OnDownUIItem += new System.Action<tk2dUIItem>(this.Item_OnDownUIItem);
    this.btnExit.GetComponent<tk2dUIItem>().OnUpUIItem += new System.Action<tk2dUIItem>(this.Item_OnUpUIItem);
    this.btnExit.GetComponent<tk2dUIItem>().OnClick += new System.Action(this.BtnExit_OnClick);
    this.btnConfirm.GetComponent<tk2dUIItem>().OnDownUIItem += new System.Action<tk2dUIItem>(this.Item_OnDownUIItem);
    this.btnConfirm.GetComponent<tk2dUIItem>().OnUpUIItem += new System.Action<tk2dUIItem>(this.Item_OnUpUIItem);
    this.btnConfirm.GetComponent<tk2dUIItem>().OnClick += new System.Action(this.BtnConfirm_OnClick);
  }
  private void FinaliseEvents()
  {
    // Removing a newly built delegate works because delegates compare equal by target and method.
    // Enable and Disable must stay paired, or each extra Enable adds another set of handlers and
    // one click fires them more than once.
    this.btnExit.GetComponent<tk2dUIItem>().OnDownUIItem -= new System.Action<tk2dUIItem>(this.Item_OnDownUIItem);
    this.btnExit.GetComponent<tk2dUIItem>().OnUpUIItem -= new System.Action<tk2dUIItem>(this.Item_OnUpUIItem);
    this.btnExit.GetComponent<tk2dUIItem>().OnClick -= new System.Action(this.BtnExit_OnClick);
    this.btnConfirm.GetComponent<tk2dUIItem>().OnDownUIItem -= new System.Action<tk2dUIItem>(this.Item_OnDownUIItem);
    this.btnConfirm.GetComponent<tk2dUIItem>().OnUpUIItem -= new System.Action<tk2dUIItem>(this.Item_OnUpUIItem);
    this.btnConfirm.GetComponent<tk2dUIItem>().OnClick -= new System.Action(this.BtnConfirm_OnClick);
  }
  private void Item_OnDownUIItem(tk2dUIItem uiItem)
  {
    UIShader.Enable(uiItem.gameObject);
  }
  private void Item_OnUpUIItem(tk2dUIItem uiItem)
  {
    UIShader.Disable(uiItem.gameObject);
  }
  private void BtnExit_OnClick()
  {
    AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, UnityEngine.Vector3.zero);
    StructureController.Instance.PopScreen();
  }
  private void BtnConfirm_OnClick()
  {
    // Plays the click sound, then runs the stored action, or the static shop fallback when it is
    // null.
    AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, UnityEngine.Vector3.zero);
    (this.onConfirm ?? ScreenConfirmEnterShop.OnConfirmCallback_ScreenShopAlienOre)();
  }
}
