using UnityEngine;

// A set of interchangeable UI clips (AudioManager.uiSounds); one is picked at random when played.
[System.Serializable]
public class UISoundClips
{
	public AudioClip[] audioClips;
}
