/// <summary>
/// Shows an error or notice dialog. The title and button label are uppercased, the message is shown
/// as given, and the exit button appears only when asked for. Enable and Disable add and remove the
/// press-highlight and click handlers on both buttons. Exit pops the full screen. Confirm pops the
/// full screen first and then runs the optional callback.
/// </summary>
public class ScreenError : StructureScreen
{
  public static string screenName = "ScreenError";
  public UnityEngine.GameObject btnExit;
  public UnityEngine.GameObject btnConfirm;
  public tk2dTextMesh btnTextMesh;
  public delegate void OnConfirmCallback();
  private string title;
  private string message;
  private ScreenError.OnConfirmCallback onConfirmCallback;
  public override void Enable()
  {
    this.InitialiseEvents();
  }
  public override void Disable()
  {
    this.FinaliseEvents();
  }
  public void InitialiseElements(string title, string message, string buttonText, ScreenError.OnConfirmCallback onConfirmCallback, bool bAllowExit = false)
  {
    this.title = title;
    this.message = message;
    this.onConfirmCallback = onConfirmCallback;
    // The exit button is hidden unless bAllowExit is true, so by default confirm is the only way
    // out.
    this.btnExit.SetActive(bAllowExit);
    UnityEngine.GameObject panel = this.btnConfirm.transform.parent.gameObject;
    for (int i = 0; i < panel.transform.childCount; i++)
    {
      UnityEngine.GameObject child = panel.transform.GetChild(i).gameObject;
      switch (child.name)
      {
        case "Button":
          // The button label goes to the btnTextMesh field and is not looked up under the child.
          // If that field is unset, the label is left unchanged. The label is written only when a
          // child named Button exists.
          if (this.btnTextMesh != null)
          {
            this.btnTextMesh.text = buttonText.ToUpper();
            this.btnTextMesh.Commit();
          }
          break;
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
            // The title is uppercased with the current culture, so "error" becomes "ERROR".
            titleText.text = this.title.ToUpper();
            titleText.Commit();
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
  private void BtnExit_OnClick()
  {
    AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, UnityEngine.Vector3.zero);
    // Exit just closes the dialog and never runs the callback.
    StructureController.Instance.PopFullScreen();
  }
  private void BtnConfirm_OnClick()
  {
    AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, UnityEngine.Vector3.zero);
    // The dialog is popped before the callback runs, so the callback runs with this dialog already
    // closed.
    StructureController.Instance.PopFullScreen();
    // A null callback is allowed, and confirm then only closes the dialog.
    if (this.onConfirmCallback != null)
    {
      this.onConfirmCallback();
    }
  }
}
