public class ScreenConfirmOre : StructureScreen
{
  public static string screenName = "ScreenConfirmOre";
  public UnityEngine.GameObject btnExit;
  public UnityEngine.GameObject btnConfirm;
  public delegate void OnConfirmCallback();

  private string title;
  private string message;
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
  public void InitialiseElements(string title, string message, int oreAmount, ScreenConfirmOre.OnConfirmCallback onConfirmCallback, UnityEngine.GameObject parent = null)
  {
    this.title = title;
    this.message = message;
    this.oreAmount = oreAmount;
    this.onConfirmCallback = onConfirmCallback;
    UnityEngine.GameObject gameObject = this.btnConfirm.transform.parent.gameObject;
    for (int i = 0; i < gameObject.transform.childCount; i++)
    {
      UnityEngine.GameObject gameObject2 = gameObject.transform.GetChild(i).gameObject;
      switch (gameObject2.name)
      {
        case "Button":
          {
            tk2dTextMesh componentInChildren = gameObject2.GetComponentInChildren<tk2dTextMesh>();
            componentInChildren.text = string.Format("{0:#,0}", this.oreAmount);
            componentInChildren.Commit();
            break;
          }
        case "Text":
          {
            tk2dTextMesh component = gameObject2.GetComponent<tk2dTextMesh>();
            component.text = this.message;
            component.Commit();
            break;
          }
        case "Title":
          {
            tk2dTextMesh component2 = gameObject2.GetComponent<tk2dTextMesh>();
            component2.text = this.title;
            component2.Commit();
            break;
          }
      }
    }
  }
  public void UpdateMessageAndOreCost(string message, int oreAmount)
  {
    this.message = message;
    this.oreAmount = oreAmount;
    UnityEngine.GameObject gameObject = this.btnConfirm.transform.parent.gameObject;
    for (int i = 0; i < gameObject.transform.childCount; i++)
    {
      UnityEngine.GameObject gameObject2 = gameObject.transform.GetChild(i).gameObject;
      switch (gameObject2.name)
      {
        case "Button":
          {
            tk2dTextMesh componentInChildren = gameObject2.GetComponentInChildren<tk2dTextMesh>();
            componentInChildren.text = string.Format("{0:#,0}", this.oreAmount);
            componentInChildren.Commit();
            break;
          }
        case "Text":
          {
            tk2dTextMesh component = gameObject2.GetComponent<tk2dTextMesh>();
            component.text = this.message;
            component.Commit();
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
    AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Back, UnityEngine.Vector3.zero);
    StructureController.Instance.PopScreen();
  }
  private void BtnConfirm_OnClick()
  {
    AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, UnityEngine.Vector3.zero);
    AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Confirm, UnityEngine.Vector3.zero);
    this.onConfirmCallback();
  }
}
