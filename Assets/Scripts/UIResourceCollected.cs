/*
 * Shows a collected-resource amount as floating text above a building. Enable sets the number and
 * starts a 1.5 second timer. Each Update then raises the text, fades it from opaque white to
 * transparent, and destroys the object when the timer runs out.
 */
using FallingSkies;
using UnityEngine;

public class UIResourceCollected : MonoBehaviour
{
    private const float displayTime = 1.5f;

    private float displayTimer = 0;
    private float posY = 0;
    private Color startColour = Color.white;
    private Color endColour = new Color( 1f, 1f, 1f, 0 );

    private Building selectedBuilding;

    void Update()
    {
        float dT = Time.deltaTime;
        displayTimer -= dT;

        if( displayTimer <= 0 )
        {
            DestroyObject( this.gameObject );
        }
        else
        {
            // The text climbs 0.9 units per second, so over the full display time it rises 1.35
            // units.
            posY += 0.9f * dT;
            UpdatePosition();

            // The Lerp factor is the elapsed fraction: with 0.75 seconds left it is 1 - 0.75/1.5 =
            // 0.5, giving half alpha.
            Color col = Color.Lerp( startColour, endColour, 1.0f - ( displayTimer / displayTime ) );
            tk2dTextMesh textMesh = this.GetComponent<tk2dTextMesh>();
            textMesh.color = col;
            textMesh.Commit();
        }
    }

    // By default, we are not enabled
    // When enabled, we play a simple animation
    public void Enable( Building buildingSelected, int resourceCollectedAmount )
    {
        tk2dTextMesh textMesh = this.GetComponent<tk2dTextMesh>();
        // The format groups thousands, so 12345 is shown with a group separator between 12 and
        // 345.
        textMesh.text = string.Format("{0:#,0}", resourceCollectedAmount );
        textMesh.Commit();
        displayTimer = displayTime;
        selectedBuilding = buildingSelected;
        posY = 0;
        UpdatePosition();

        this.gameObject.SetActive( true );
    }

    private void UpdatePosition()
    {
        // If no building was given, or it has been destroyed, the text keeps whatever position it
        // already had.
        if( selectedBuilding )
        {
            Vector3 pos = selectedBuilding.transform.position;
            // The base height is the building's ground sprite height plus the display time
            // constant, with the animated rise added on top.
            pos.y += selectedBuilding.GetGroundSpriteHeight() + displayTime + posY;
            transform.position = pos;
        }
    }
}
