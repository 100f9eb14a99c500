/// <summary>
/// Shows a dialog with a localised title and message and two buttons, both of which dismiss it.
/// Enable subscribes the button handlers and Disable removes them, so each Enable should be paired
/// with one Disable; otherwise the handlers would be attached again and fire more than once per
/// press. While a button is held down, UIShader is enabled on it, and it is disabled again on
/// release. A click on either button plays a click sound and pops the full screen from
/// StructureController.
/// </summary>
public class ScreenDialogBox : StructureScreen
{
  public static string screenName = "ScreenDialogBox";
  public UnityEngine.GameObject btnOkay;
  public UnityEngine.GameObject btnExit;
  public tk2dTextMesh textMeshTitle;
  public tk2dTextMesh textMeshMessage;
  public void InitialiseElements()
  {
  }
  private void CreateChildren()
  {
  }
  public override void Enable()
  {
    this.InitialiseElements();
    this.InitialiseEvents();
  }
  public override void Disable()
  {
    this.FinaliseEvents();
  }
  public void SetTitleText(string titleTextStringId)
  {
    string @string = LocalisationManager.Instance.GetString(titleTextStringId);
    // The title is upper-cased after lookup, while the message keeps its localised casing; Commit
    // applies the new text to the mesh.
    this.textMeshTitle.text = @string.ToUpper();
    this.textMeshTitle.Commit();
  }
  public void SetMessageText(string messageTextStringId)
  {
    string @string = LocalisationManager.Instance.GetString(messageTextStringId);
    this.textMeshMessage.text = @string;
    this.textMeshMessage.Commit();
  }
  private void InitialiseEvents()
  {
    this.btnExit.GetComponent<tk2dUIItem>().OnDownUIItem += new System.Action<tk2dUIItem>(this.Item_OnDownUIItem);
    this.btnExit.GetComponent<tk2dUIItem>().OnUpUIItem += new System.Action<tk2dUIItem>(this.Item_OnUpUIItem);
    this.btnExit.GetComponent<tk2dUIItem>().OnClick += new System.Action(this.BtnExit_OnClick);
    this.btnOkay.GetComponent<tk2dUIItem>().OnDownUIItem += new System.Action<tk2dUIItem>(this.Item_OnDownUIItem);
    this.btnOkay.GetComponent<tk2dUIItem>().OnUpUIItem += new System.Action<tk2dUIItem>(this.Item_OnUpUIItem);
    // The Okay button is wired to the same handler as Exit, so it only closes the dialog.
    this.btnOkay.GetComponent<tk2dUIItem>().OnClick += new System.Action(this.BtnExit_OnClick);
  }
  private void FinaliseEvents()
  {
    // Removal works with a fresh delegate because delegates compare equal by target and method.
    this.btnExit.GetComponent<tk2dUIItem>().OnDownUIItem -= new System.Action<tk2dUIItem>(this.Item_OnDownUIItem);
    this.btnExit.GetComponent<tk2dUIItem>().OnUpUIItem -= new System.Action<tk2dUIItem>(this.Item_OnUpUIItem);
    this.btnExit.GetComponent<tk2dUIItem>().OnClick -= new System.Action(this.BtnExit_OnClick);
    this.btnOkay.GetComponent<tk2dUIItem>().OnDownUIItem -= new System.Action<tk2dUIItem>(this.Item_OnDownUIItem);
    this.btnOkay.GetComponent<tk2dUIItem>().OnUpUIItem -= new System.Action<tk2dUIItem>(this.Item_OnUpUIItem);
    this.btnOkay.GetComponent<tk2dUIItem>().OnClick -= new System.Action(this.BtnExit_OnClick);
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
    StructureController.Instance.PopFullScreen();
  }
}
