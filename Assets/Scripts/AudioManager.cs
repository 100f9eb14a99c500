/*
 * Plays the game's audio through one scene-wide instance. It uses two music sources that
 * cross-fade, a looping environment source whose volume follows the camera zoom, and a pool of 32
 * one-shot sources for effects. Awake builds the sources and the pool, then applies the stored
 * preferences through the MusicEnabled and SoundEnabled setters, which start or stop playback.
 * Update runs the fades each frame and starts a new random music track once 120 seconds have
 * passed and neither music source is playing.
 */
using UnityEngine;

[System.Serializable]
public class AudioManager : MonoBehaviour 
{
	public AudioClip[] music;
	public AudioClip[] environments;
	public AudioClip[] sounds;
	public AudioClip[] towerSounds;
	public AudioClip[] buildingSounds;
	public BattleSoundClips[] battleSounds;
	public UISoundClips[] uiSounds;

	/// <summary>
	/// Each value is used as an index into music, so the order here must match the order of the
	/// clips in that array.
	/// </summary>
	public enum MusicTracks
	{
		Main = 0,
		Shop,
		Battle,
		Other,
		BattleStart,
		Beginning,
		BattleLost,
		Prestige_1,
		Prestige_2,
		Prestige_3,
		Prestige_4,
		Prestige_5,
		Prestige_6,
		Prestige_7,
		Prestige_8,
		Anticipation1,
		Anticipation2,
		Anticipation3,
		Anticipation4,
		Tutorial,
		BattleEnd1,
		BattleEnd2,
		BattleEnd3,
		BattleEnd4,
		BattleEnd5,
		BattleEnd6
	}

	public enum UISounds
	{
		Impact_Generic = 0,
		Building,
		Building_Constructed,
		Finished,
		Building_Destroyed,
		Explosion,
		Wall,
		Upgrade,
		Unlock,
		AlienOre,
	}
	
	public enum Sounds
	{
		Click = 0,
		UnAvailable,
		Next,
		Back,
		Open,
		Confirm,
		DebrisStart,
		DebrisEnd,
		Food,
		Metal,
		Achievement
	}
	
	public enum EnvironmentTracks
	{
		City = 0,
	}
	
	int currentTrack;
    public static AudioManager Instance { get; private set;}

	GameObject musicObj1;
	GameObject musicObj2;
	GameObject envinronmentObj;

	AudioSource musicAudioSource1;
	AudioSource musicAudioSource2;
	AudioSource environmentAudioSource;
	
	float randomEnvironmentTimer;
	
	/// <summary>
	/// 1 or 2 names the music source being faded in while the other fades out; 0 makes Update fade
	/// both out.
	/// </summary>
	int activeMusicTrack;

	bool bMusicEnabled = true;
	bool bSoundEnabled = true;
	
	/// <summary>
	/// Added to 0.5 to give the z of every one-shot sound, replacing whatever z the caller passed.
	/// </summary>
	float AudioZOffset	=	3f;

	float fTimeToRepeat	=	120f;

	tk2dCamera theCamera;

	/// <summary>
	/// Reset to zero whenever a track is loaded; Update compares it with 120 seconds to decide when
	/// to pick another track.
	/// </summary>
	float fTimeSinceMusicStarted;

    public bool MusicEnabled
    {
        get
        {
            return bMusicEnabled;
        }

        set
        {
            bMusicEnabled = value;

            if (bMusicEnabled)
            {
                // Random.Range with ints excludes the upper bound, so this picks one of
                // Anticipation1 to Anticipation4.
                PlayRandomMusicTrack((int)MusicTracks.Anticipation1, (int)MusicTracks.Tutorial);
            }
            else
            {
                // Nothing stops here directly; with activeMusicTrack at 0, Update lowers both
                // sources until they stop.
                StopMusic();
            }
        }
    }

    public bool SoundEnabled
    {
        get
        {
            return bSoundEnabled;
        }

        set
        {
            bSoundEnabled = value;

            if (bSoundEnabled)
            {
                SetCurrentEnvironmentTrack(EnvironmentTracks.City);
            }
            else
            {
                environmentAudioSource.Stop();
            }
        }
    }

    public FallingSkies.Constants.Allegiance allegiance
    {
        get;
        set;
    }

    /// <summary>
    /// Instance must be set before CreateSoundPool, which parents each pooled object to
    /// AudioManager.Instance.transform. The music sources must exist before the MusicEnabled setter
    /// calls SetCurrentMusicTrack.
    /// </summary>
    void Awake()
    {
        AudioManager.Instance = this;

        musicObj1					=	new GameObject();
		musicObj2					=	new GameObject();
		envinronmentObj				=	new GameObject();
		
		musicObj1.transform.parent	=	transform;
		musicObj2.transform.parent	=	transform;
		
		musicAudioSource1			=	(AudioSource)musicObj1.AddComponent("AudioSource");
		musicAudioSource2			=	(AudioSource)musicObj2.AddComponent("AudioSource");
		environmentAudioSource		=	(AudioSource)envinronmentObj.AddComponent("AudioSource");

		SetCurrentEnvironmentTrack(EnvironmentTracks.City);

		theCamera					= 	Camera.main.gameObject.GetComponent<tk2dCamera>();

		// Allocated before CreateSoundPool, which only fills the existing slots.
		audioClipPool				=	new GameObject[32];

		CreateSoundPool();

		int musicPref				=	PlayerPrefs.GetInt("Music", 1);
		int soundPref				=	PlayerPrefs.GetInt("Sfx", 1);

		MusicEnabled				=	0 != musicPref;
		SoundEnabled				=	0 != soundPref;

    }

    void OnDestroy()
    {
        AudioManager.Instance = null;
    }
	
	#region music
	/// <summary>
	/// When source 1 is active and source 2 does not already hold the clip, the clip goes to source
	/// 2. Otherwise it goes to source 1, unless source 1 already holds it. The new source starts at
	/// volume 0 so Update can fade it in. For example, after StopMusic (activeMusicTrack 0) the
	/// clip always lands on source 1.
	/// </summary>
	public void SetCurrentMusicTrack(MusicTracks track, bool loop, float repeatTime = 120f)
	{
        if (MusicEnabled)
        {
            fTimeToRepeat = repeatTime;

            FSDebug.Log("Music swap to track" + track.ToString());

            if (musicAudioSource1 != null && musicAudioSource2 != null)
            {
                int trackID = (int)track;

                if (activeMusicTrack == 1 && musicAudioSource2.clip != music[trackID])
                {
                    musicAudioSource2.clip = music[trackID];
                    musicAudioSource2.audio.volume = 0;
                    musicAudioSource2.audio.loop = loop;
                    musicAudioSource2.Play();

                    activeMusicTrack = 2;

                    fTimeSinceMusicStarted = 0f;
                }
                else if (musicAudioSource1.clip != music[trackID])
                {
                    musicAudioSource1.clip = music[trackID];
                    musicAudioSource1.audio.volume = 0;
                    musicAudioSource1.audio.loop = loop;
                    musicAudioSource1.Play();

                    activeMusicTrack = 1;

                    fTimeSinceMusicStarted = 0f;
                }
            }
        }
	}

	/// <summary>
	/// Picks by position in the enum's value list, which matches the numeric value because the
	/// members run from 0 without gaps. For example, (15, 19) yields Anticipation1 to
	/// Anticipation4. The track does not loop.
	/// </summary>
	public void PlayRandomMusicTrack(int min, int max)
	{
		int randomCount			=	Random.Range(min, max);

		System.Array values		=	System.Enum.GetValues(typeof(MusicTracks));

		MusicTracks track		=	(MusicTracks)values.GetValue(randomCount);

		SetCurrentMusicTrack(track, false, fTimeToRepeat);
	}

	public void StopMusic()
	{
		activeMusicTrack		=	0;
	}
	#endregion
	
	#region environmental & sounds
	public void SetCurrentEnvironmentTrack(EnvironmentTracks track)
	{
		int environmentID		=	(int)track;
		
		if (environmentAudioSource != null && 
            SoundEnabled && environmentID < environments.Length && 
            environments[environmentID] != null)
		{
			if (environmentAudioSource.isPlaying)
			{
				environmentAudioSource.Stop();
			}

			environmentAudioSource.clip			=	environments[environmentID];
			environmentAudioSource.audio.loop	=	true;
			environmentAudioSource.Play();
		}
	}

	/// <summary>
	/// Ids beyond the sounds array, or slots holding no clip, are ignored without error.
	/// </summary>
	public void PlayOnceOff(Sounds sound, Vector3 position = default(Vector3))
	{
		int soundID				=	(int)sound;

		position.z				=	0.5f+AudioZOffset;
		
		if (soundID < sounds.Length && sounds[soundID] != null)
			PlayClipOnceOffWithVariation(sounds[soundID], position, 0, 0);
	}
	
	public void PlayOnceOff(AudioClip clip, Vector3 position)
	{	
		PlayClipOnceOffWithVariation(clip, position, 0, 0);
	}
	
	public void PlayUIClipOnceOffRand(UISoundClips clips, Vector3 position, float pitchVariation)
	{
		int randomClip			=	Random.Range(0, clips.audioClips.Length);
		
		PlayClipOnceOffWithVariation(clips.audioClips[randomClip], position, pitchVariation, 0);
	}

	/// <summary>
	/// Takes the first pooled source that is not playing; if all 32 are busy, the sound is dropped.
	/// Pitch becomes (1 + pitchShift) times a random factor in [1 - v, 1 + v], and volume is scaled
	/// by a separate factor from the same range. With v = 0.05 and no shift, pitch ends between
	/// 0.95 and 1.05.
	/// </summary>
	public void PlayClipOnceOffWithVariation(AudioClip clip, Vector3 position, float pitchVariation, float pitchShift = 0f)
	{
		if (clip != null && SoundEnabled)
		{
			for (int i = 0; i < audioClipPool.Length; i ++)
			{
				if (!audioClipPool[i].audio.isPlaying)
				{
					position.z				=	0.5f+AudioZOffset;

					audioClipPool[i].SetActive(true);

					audioClipPool[i].transform.position	=	position;
					audioClipPool[i].audio.clip			=	clip;
					audioClipPool[i].audio.pitch		=	1;
					audioClipPool[i].audio.volume		=	1;
					
					audioClipPool[i].audio.pitch		+=	pitchShift;
					
					audioClipPool[i].audio.pitch		*=	Random.Range(1-pitchVariation, 1+pitchVariation);
					audioClipPool[i].audio.volume		*=	Random.Range(1-pitchVariation, 1+pitchVariation);

					audioClipPool[i].audio.Play();
					
					break;
				}
			}
		}
	}
	#endregion
	
	#region utility
	/// <summary>
	/// Lowers volume by the frame time, so full volume fades in about one second. The source stops
	/// once volume is at or below 0.05.
	/// </summary>
	void MusicFadeOut(AudioSource musicSource)
	{
        if (musicSource != null && musicSource.isPlaying)
        {
            if (musicSource.audio.volume > 0.05f)
            {
                musicSource.audio.volume -= Time.deltaTime;
            }
            else
            {
                musicSource.Stop();
            }
        }
    }

	void MusicFadeIn(AudioSource musicSource)
	{
		if (musicSource != null && musicSource.isPlaying && musicSource.audio.volume < 1)
		{
			musicSource.audio.volume				+=	Time.deltaTime;
		}
	}

	/// <summary>
	/// Picks environment clips 1 to 23 (index 0 is the looping track) and a whole-number x offset
	/// from -20 to 19, with 5% pitch and volume variation.
	/// </summary>
	void PlayRandomEnvSound()
	{
		int otherRandomEnv			=	Random.Range(1, 24);

		int random					=	Random.Range(-20, 20);

		Vector3 pos					= 	new Vector3(random, 0, 0);

		PlayClipOnceOffWithVariation(environments[otherRandomEnv], pos, 0.05f, 0);
	}
	#endregion

	public GameObject[]	audioClipPool;

	/// <summary>
	/// Each pooled object starts inactive and is switched on the first time it plays a clip.
	/// </summary>
	public void CreateSoundPool()
	{
		for (int i = 0; i < audioClipPool.Length; i ++)
		{
			audioClipPool[i]		=	new GameObject();
			
			audioClipPool[i].transform.parent	=	AudioManager.Instance.transform;
			
			audioClipPool[i].AddComponent("AudioSource");
			
			audioClipPool[i].name	=	"AudioClip_"+i;
			
			audioClipPool[i].SetActive(false);
		}
	}

	void Start()
	{
		// Plays a random environment sound after one second, then every ten seconds.
		InvokeRepeating("PlayRandomEnvSound", 1, 10);
	}

	float	previousCameraZoomFactor;

	void Update()
	{
		// Fading runs only until the incoming source reaches volume 1; after that, neither branch
		// applies.
		if(activeMusicTrack == 1 && musicAudioSource1.audio.volume < 1)
		{
			MusicFadeOut(musicAudioSource2);
			MusicFadeIn(musicAudioSource1);
		}
		else if (activeMusicTrack == 2 && musicAudioSource2.audio.volume < 1)
		{
			MusicFadeOut(musicAudioSource1);
			MusicFadeIn(musicAudioSource2);
		}
		else if (activeMusicTrack == 0)
		{
			MusicFadeOut(musicAudioSource1);
			MusicFadeOut(musicAudioSource2);
		}

		float theCameraZoomFactor = theCamera.ZoomFactor;

		if(environmentAudioSource != null && theCameraZoomFactor != previousCameraZoomFactor)
		{
			previousCameraZoomFactor = theCameraZoomFactor;
			// Volume falls linearly as zoom rises; a zoom factor of 25 gives volume 0.75. It is
			// recomputed only when the zoom changes.
			environmentAudioSource.audio.volume = 1*((100 - theCameraZoomFactor)*0.01f);
		}

		fTimeSinceMusicStarted					+=	Time.deltaTime;

		const int MIN_MUSIC	=	(int)MusicTracks.Anticipation1;
		const int MAX_MUSIC	=	(int)MusicTracks.Tutorial;

		// Tracks chosen by PlayRandomMusicTrack do not loop, so this starts the next one after the
		// current track ends and at least 120 seconds have passed since the last swap.
		if (fTimeSinceMusicStarted > 120f && 
			!musicAudioSource1.isPlaying && !musicAudioSource2.isPlaying)
		{
			PlayRandomMusicTrack(MIN_MUSIC, MAX_MUSIC);
		}
	}
}
