/*
 * Shows a localised under-attack notice with a countdown of the time remaining. Enable picks the
 * deadline from the player's attack or scout timestamp and renders it once. Update then redraws
 * the text every frame and decreases the shared countdown field.
 */
using UnityEngine;

public class ScreenUnderAttack : StructureScreen
{
    public static string screenName = "ScreenUnderAttack";

    public tk2dTextMesh title;
    public tk2dTextMesh text;
    public tk2dTextMesh estimatedTime;
    
    private float countdown = 0;

    public override void Enable()
    {
        title.text = LocalisationManager.Instance.GetString("UnderAttack_Title");
        title.Commit();
        text.text = LocalisationManager.Instance.GetString("UnderAttack_Text");
        text.Commit();

        GameSystems gameSystems = GameSystems.Instance;
        PlayerData playerData = gameSystems.playerData;
        // The later timestamp picks the window: 180 for an attack, 30 for a scout, with equal
        // values taking the scout branch. For example, attackTime 1000 and a current time of 1030
        // give 150, shown as 2m 30s.
        if (playerData.attackTime > playerData.scoutTime)
        {
            countdown = 180f - (gameSystems.GetCurrentTime() - playerData.attackTime);
        }
        else
        {
            countdown = 30f - (gameSystems.GetCurrentTime() - playerData.scoutTime);
        }

        estimatedTime.text = string.Format("{0} {1}m {2}s", LocalisationManager.Instance.GetString("UnderAttack_EstimatedTime"), Mathf.Floor(countdown/60f), Mathf.Floor(countdown%60f));
        estimatedTime.Commit();
    }


    public override void Disable()
    {
    }

	void Update ()
    {	
        UpdateEstimatedTime();
    }

    void UpdateEstimatedTime()
    {
        estimatedTime.text = string.Format("{0} {1}m {2}s", LocalisationManager.Instance.GetString("UnderAttack_EstimatedTime"), Mathf.Floor(countdown/60f), Mathf.Floor(countdown%60f));
        estimatedTime.Commit();

        // The text above is built before this decrement, so it shows the previous frame's value.
        // Clamping keeps the display at 0m 0s instead of going negative.
        if (countdown > 0)
        {
            countdown -= Time.deltaTime;

            if (countdown < 0)
            {
                countdown = 0;
            }
        }
    }
}
