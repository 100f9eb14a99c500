using UnityEngine;

// Screen vignette overlay; GameSystems only keeps a reference type for it.
public class UIScreenVignette : MonoBehaviour
{
}
