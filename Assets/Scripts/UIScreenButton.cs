/*
 * Treats presses on the screen as camera drags by switching the global input mode while the button
 * is held. A press that comes at least 60 seconds after the previous one also starts a keep-alive
 * request coroutine on GameSystems.
 */
using UnityEngine;

public class UIScreenButton : tk2dUIItem
{
    private float timeLastClicked;

    void Start()
    {
        this.OnDown += EnableCameraMovement;
        this.OnRelease += DisableCameraMovement;
    }

    void Update()
    {
        // Counts seconds since the last press and starts at 0, so no request is sent before a full
        // minute has passed.
        timeLastClicked += Time.deltaTime;
    }

    void OnDestroy()
    {
        this.OnDown -= EnableCameraMovement;
        this.OnRelease -= DisableCameraMovement;
    }

    void EnableCameraMovement()
    {
        Singleton<GameSystems>.Instance.inputMode = FallingSkies.Constants.InputMode.CameraMovement;

        // if long time since previous click, send a web request to the server to keep the connection alive
        if(timeLastClicked >= 60f)
        {
            Web web = new Web();
            Singleton<GameSystems>.Instance.StartCoroutine(web.UserKeepConnectionAlive());
        }

        timeLastClicked = 0;
    }

    void DisableCameraMovement()
    {
        Singleton<GameSystems>.Instance.inputMode = FallingSkies.Constants.InputMode.Default;
    }
}
