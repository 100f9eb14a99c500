// Stand-in for UnityEngine.AudioSource and AudioClip: not the vendor's code; only the members the scripts call.
// No sound is made: a source "plays" its clip for the clip's length (scaled by pitch) in game time, or until
// stopped when it loops.
using System;

namespace UnityEngine
{
	public class AudioClip : Object
	{
		public AudioClip(string name, float length) { this.name = name; this.length = length; }
		internal float length { get; }
	}

	public class AudioSource : Behaviour
	{
		public AudioClip clip;
		public float volume = 1f;
		public float pitch = 1f;
		public bool loop;
		bool playing;
		float startTime;

		public bool isPlaying => playing && clip != null && (loop || Time.time - startTime < clip.length / Math.Abs(pitch));

		public void Play() { playing = clip != null; startTime = Time.time; }
		public void Stop() { playing = false; }
	}
}
