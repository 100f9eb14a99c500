/// <summary>
/// Asks the player to confirm spending ore. It keeps a title, a message, an ore cost and a
/// callback, and writes them into the named text meshes beside the confirm button, with the cost
/// shown on the button itself. While the screen is open, UpdateMessageAndOreCost can change the
/// message and cost without touching the title. Enable and Disable add and remove the
/// press-highlight and click handlers. Exit plays two sounds and pops the screen. Confirm plays two
/// sounds and calls the callback, but it does not close the screen itself.
/// </summary>
public class ScreenConfirmOre : StructureScreen
{
  public static string screenName = "ScreenConfirmOre";
  public UnityEngine.GameObject btnExit;
  public UnityEngine.GameObject btnConfirm;
  /// <summary>
  /// Parameterless callback that BtnConfirm_OnClick runs.
  /// </summary>
  public delegate void OnConfirmCallback();

  private string title;
  private string message;
  /// <summary>
  /// The ore cost last written to the button. Both setup methods assign it before they format it.
  /// </summary>
  private int oreAmount;
  private ScreenConfirmOre.OnConfirmCallback onConfirmCallback;
  public override void Enable()
  {
    this.InitialiseEvents();
  }
  public override void Disable()
  {
    this.FinaliseEvents();
  }
  /// <summary>
  /// Siblings of the confirm button are matched by exact name, and other names are ignored. The
  /// Button child is searched in its subtree, while Text and Title must carry their text mesh on
  /// the child object itself.
  /// </summary>
  public void InitialiseElements(string title, string message, int oreAmount, ScreenConfirmOre.OnConfirmCallback onConfirmCallback, UnityEngine.GameObject parent = null)
  {
    this.title = title;
    this.message = message;
    this.oreAmount = oreAmount;
    this.onConfirmCallback = onConfirmCallback;
    UnityEngine.GameObject panel = this.btnConfirm.transform.parent.gameObject;
    for (int i = 0; i < panel.transform.childCount; i++)
    {
      UnityEngine.GameObject child = panel.transform.GetChild(i).gameObject;
      switch (child.name)
      {
        case "Button":
          {
            tk2dTextMesh buttonText = child.GetComponentInChildren<tk2dTextMesh>();
            // The format "{0:#,0}" groups thousands using the current culture, so 12500 shows as
            // "12,500" in English. The trailing 0 makes a cost of 0 show as "0" and not as blank.
            buttonText.text = string.Format("{0:#,0}", this.oreAmount);
            buttonText.Commit();
            break;
          }
        case "Text":
          {
            tk2dTextMesh messageText = child.GetComponent<tk2dTextMesh>();
            messageText.text = this.message;
            messageText.Commit();
            break;
          }
        case "Title":
          {
            tk2dTextMesh titleText = child.GetComponent<tk2dTextMesh>();
            titleText.text = this.title;
            titleText.Commit();
            break;
          }
      }
    }
  }
  /// <summary>
  /// Rewrites only the message and the button cost. The title and callback stay as
  /// InitialiseElements set them, and the children are looked up with the same name rules.
  /// </summary>
  public void UpdateMessageAndOreCost(string message, int oreAmount)
  {
    this.message = message;
    this.oreAmount = oreAmount;
    UnityEngine.GameObject panel = this.btnConfirm.transform.parent.gameObject;
    for (int i = 0; i < panel.transform.childCount; i++)
    {
      UnityEngine.GameObject child = panel.transform.GetChild(i).gameObject;
      switch (child.name)
      {
        case "Button":
          {
            tk2dTextMesh buttonText = child.GetComponentInChildren<tk2dTextMesh>();
            buttonText.text = string.Format("{0:#,0}", this.oreAmount);
            buttonText.Commit();
            break;
          }
        case "Text":
          {
            tk2dTextMesh messageText = child.GetComponent<tk2dTextMesh>();
            messageText.text = this.message;
            messageText.Commit();
            break;
          }
      }
    }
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
  /// <summary>
  /// Plays the click sound and the back sound, then pops this screen.
  /// </summary>
  private void BtnExit_OnClick()
  {
    AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, UnityEngine.Vector3.zero);
    AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Back, UnityEngine.Vector3.zero);
    StructureController.Instance.PopScreen();
  }
  private void BtnConfirm_OnClick()
  {
    AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, UnityEngine.Vector3.zero);
    AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Confirm, UnityEngine.Vector3.zero);
    // No null check is made, so callers must pass a callback. The screen stays open unless the
    // callback closes it.
    this.onConfirmCallback();
  }
}
