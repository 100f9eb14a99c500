using System;
using UnityEngine;

// Curtain between scenes. It starts closed (loading); TransitionTo closes it and calls back once the screen is covered;
// Open lifts it. Runs in game time and survives level loads.
public class TransitionManager : MonoBehaviour
{
	public enum TransitionState { Open, Closing, Closed, Opening }

	public static TransitionManager Instance { get; private set; }

	public float transitionTime = 0.5f;
	public TransitionState state { get; private set; }
	private float coverage;
	private Action onCovered;

	void Awake()
	{
		Instance = this;
		DontDestroyOnLoad(this);
		state = TransitionState.Closed;
		coverage = 1.0f;
	}

	void OnDestroy()
	{
		if (Instance == this) Instance = null;
	}

	public void TransitionTo(Action callback)
	{
		onCovered = callback;
		Close();
	}

	public void Close()
	{
		if (state != TransitionState.Closed) state = TransitionState.Closing;
	}

	public void Open()
	{
		if (state != TransitionState.Open) state = TransitionState.Opening;
	}

	void Update()
	{
		float step = transitionTime > 0.0f ? Time.deltaTime / transitionTime : 1.0f;
		if (state == TransitionState.Closing)
		{
			coverage = Mathf.Min(1.0f, coverage + step);
			if (coverage >= 1.0f) state = TransitionState.Closed;
		}
		else if (state == TransitionState.Opening)
		{
			coverage = Mathf.Max(0.0f, coverage - step);
			if (coverage <= 0.0f) state = TransitionState.Open;
		}
		if (state == TransitionState.Closed && onCovered != null)
		{
			Action callback = onCovered;
			onCovered = null;
			callback();
		}
	}
}
