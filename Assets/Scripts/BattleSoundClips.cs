using UnityEngine;

// A set of interchangeable battle clips (AudioManager.battleSounds, by unit type and race: attack, then death).
[System.Serializable]
public class BattleSoundClips
{
	public AudioClip[] audioClips;
}
