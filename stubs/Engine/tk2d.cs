// Stand-in for 2D Toolkit (tk2d): not the vendor's code; only the members the scripts call.
// Nothing is drawn. Missing art is a blank placeholder: a sprite name resolves in a collection that accepts any name
// (a new name becomes a blank definition); every sprite is a unit-sized box with no attach points.
using System;
using System.Collections.Generic;
using UnityEngine;

public class tk2dUITouch
{
	public readonly Touch touch;
	public tk2dUITouch(Touch touch) { this.touch = touch; }
}

public class tk2dUIItem : MonoBehaviour
{
	public event Action OnDown, OnUp, OnClick, OnRelease;
	public event Action<tk2dUIItem> OnDownUIItem, OnUpUIItem, OnClickUIItem, OnReleaseUIItem;
	bool pressed;

	public void Press(tk2dUITouch touch)
	{
		pressed = true;
		OnDown?.Invoke();
		OnDownUIItem?.Invoke(this);
	}

	public void Release()
	{
		if (!pressed) return;
		pressed = false;
		OnRelease?.Invoke();
		OnReleaseUIItem?.Invoke(this);
	}

	// host: a finger goes down on the item and lifts inside it
	public void Tap()
	{
		if (!enabled || !gameObject.activeInHierarchy)
		{
			Debug.LogWarning("tk2dUIItem.Tap: " + name + " is not active");
			return;
		}
		Press(new tk2dUITouch(new Touch()));
		Release();
		OnUp?.Invoke();
		OnUpUIItem?.Invoke(this);
		OnClick?.Invoke();
		OnClickUIItem?.Invoke(this);
	}
}

public class tk2dUITweenItem : MonoBehaviour
{
	public float tweenDuration = 0.1f;
}

public class tk2dUIProgressBar : MonoBehaviour
{
	float value;
	// clamped to 0..1; NaN is kept
	public float Value
	{
		get => value;
		set => this.value = value < 0f ? 0f : value > 1f ? 1f : value;
	}
}

public class tk2dTextMesh : MonoBehaviour
{
	const float GlyphWidth = 16f, LineHeight = 24f;
	public string text = "";
	public Color color = Color.white;

	public void Commit() { }

	// placeholder font: every glyph is GlyphWidth wide, every line LineHeight high
	public Vector2 GetMeshDimensionsForString(string str)
	{
		if (string.IsNullOrEmpty(str)) return Vector2.zero;
		string[] lines = str.Split('\n');
		int widest = 0;
		foreach (string line in lines) widest = Math.Max(widest, line.Length);
		return new Vector2(widest * GlyphWidth, lines.Length * LineHeight);
	}
}

public class tk2dSpriteDefinition
{
	public string name;
}

public class tk2dSpriteCollectionData : UnityEngine.Object
{
	readonly List<tk2dSpriteDefinition> spriteDefinitions = new List<tk2dSpriteDefinition>();

	internal int GetSpriteIdByName(string spriteName)
	{
		int id = spriteDefinitions.FindIndex(d => d.name == spriteName);
		if (id >= 0) return id;
		spriteDefinitions.Add(new tk2dSpriteDefinition { name = spriteName });
		return spriteDefinitions.Count - 1;
	}

	internal tk2dSpriteDefinition GetDefinition(int id)
	{
		while (spriteDefinitions.Count <= Math.Max(id, 0)) spriteDefinitions.Add(new tk2dSpriteDefinition { name = "sprite" + spriteDefinitions.Count });
		return spriteDefinitions[Math.Max(id, 0)];
	}
}

public class tk2dSpriteCollection : MonoBehaviour
{
	tk2dSpriteCollectionData data;
	public tk2dSpriteCollectionData spriteCollection
	{
		get => data ?? (data = new tk2dSpriteCollectionData { name = name });
		set => data = value;
	}
}

public class tk2dBaseSprite : MonoBehaviour
{
	tk2dSpriteCollectionData collection;
	public Color color = Color.white;
	public Vector3 scale = Vector3.one;
	public int spriteId;

	public tk2dSpriteCollectionData Collection
	{
		get => collection ?? (collection = new tk2dSpriteCollectionData { name = name });
		set => collection = value;
	}

	public tk2dSpriteDefinition CurrentSprite => Collection.GetDefinition(spriteId);

	public int GetSpriteIdByName(string spriteName) => Collection.GetSpriteIdByName(spriteName);

	public void SetSprite(int newSpriteId) { spriteId = newSpriteId; }

	public void SetSprite(string spriteName) => SetSprite(GetSpriteIdByName(spriteName));

	public void SetSprite(tk2dSpriteCollectionData newCollection, string spriteName)
	{
		if (newCollection != null) collection = newCollection;
		SetSprite(spriteName);
	}

	// local bounds of the current sprite (a unit box), scaled by the sprite's scale
	public Bounds GetBounds() => new Bounds(Vector3.zero, new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), 0f));
}

public class tk2dSprite : tk2dBaseSprite { }

public class tk2dClippedSprite : tk2dBaseSprite
{
	public Rect ClipRect = new Rect(0f, 0f, 1f, 1f);
}

// the sprites have no attach points (no art): the list stays empty
public class tk2dSpriteAttachPoint : MonoBehaviour
{
	public List<Transform> attachPoints = new List<Transform>();
}

public class tk2dSpriteAnimationFrame
{
	public int spriteId;
	public bool triggerEvent;
	public int eventInt;
}

public class tk2dSpriteAnimationClip
{
	public enum WrapMode { Loop, Once }
	public string name;
	public float fps = 30f;
	public WrapMode wrapMode = WrapMode.Loop;
	public tk2dSpriteAnimationFrame[] frames = new tk2dSpriteAnimationFrame[0];
}

public class tk2dSpriteAnimation : UnityEngine.Object
{
	public tk2dSpriteAnimationClip[] clips = new tk2dSpriteAnimationClip[0];
}

// plays the current clip frame by frame in game time: by its own Update while enabled, or when UpdateAnimation is
// called; each frame reached sets the sprite and, when the frame says so, raises AnimationEventTriggered
public class tk2dSpriteAnimator : MonoBehaviour
{
	public tk2dSpriteAnimation Library;
	public Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip, int> AnimationEventTriggered;
	tk2dSpriteAnimationClip current;
	bool playing;
	float clipTime;
	int lastFrame;

	public int GetClipIdByName(string clipName) =>
		Library == null ? -1 : Array.FindIndex(Library.clips, c => c != null && c.name == clipName);

	public tk2dSpriteAnimationClip GetClipById(int id) =>
		Library != null && id >= 0 && id < Library.clips.Length ? Library.clips[id] : null;

	public void Play(tk2dSpriteAnimationClip clip)
	{
		if (clip == current && playing) return;
		current = clip;
		playing = clip != null && clip.frames.Length > 0;
		clipTime = 0f;
		lastFrame = -1;
		if (playing) ShowFrame(clip.frames[0]);
	}

	void Update() { UpdateAnimation(Time.deltaTime); }

	public void UpdateAnimation(float deltaTime)
	{
		if (!playing) return;
		tk2dSpriteAnimationClip clip = current;
		int count = clip.frames.Length;
		clipTime += deltaTime * Math.Max(clip.fps, 0f);
		int reached = (int)clipTime;
		if (clip.wrapMode == tk2dSpriteAnimationClip.WrapMode.Once && reached >= count) reached = count - 1;
		while (lastFrame < reached)
		{
			lastFrame++;
			int index = lastFrame % count;
			tk2dSpriteAnimationFrame frame = clip.frames[index];
			ShowFrame(frame);
			if (frame.triggerEvent && AnimationEventTriggered != null)
			{
				AnimationEventTriggered(this, clip, index);
				if (current != clip || !playing) return;
			}
		}
		if (clip.wrapMode == tk2dSpriteAnimationClip.WrapMode.Once)
		{
			if (clipTime >= count) playing = false;
		}
		else if (lastFrame >= count)
		{
			clipTime -= count;
			lastFrame -= count;
		}
	}

	void ShowFrame(tk2dSpriteAnimationFrame frame)
	{
		tk2dBaseSprite sprite = GetComponent<tk2dBaseSprite>();
		if (sprite != null) sprite.SetSprite(frame.spriteId);
	}
}

public class tk2dCameraAnchor : MonoBehaviour { }

// a pixel camera centred on its transform: one world unit per screen pixel divided by ZoomFactor
public class tk2dCamera : MonoBehaviour
{
	public tk2dCamera InheritConfig;
	public bool viewportClippingEnabled;
	public Vector4 viewportRegion;
	public float ZoomFactor { get; set; } = 1f;

	public Vector2 TargetResolution => new Vector2(Screen.width, Screen.height);

	public Rect ScreenExtents
	{
		get
		{
			float w = Screen.width / ZoomFactor, h = Screen.height / ZoomFactor;
			return new Rect(-w * 0.5f, -h * 0.5f, w, h);
		}
	}

	// the Unity camera this tk2dCamera drives
	public Camera CameraSettings
	{
		get
		{
			Camera cam = GetComponent<Camera>();
			if (cam == null) cam = gameObject.AddComponent<Camera>();
			return cam;
		}
	}
}
