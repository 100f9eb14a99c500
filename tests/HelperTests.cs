// The helper calls the first commit offers to callers (BaseX, AsyncTask, ReceiverItem).
using System;
using System.Collections;
using Svelto.Tasks;
using UnityEngine;
using Xunit;

public class HelperTests
{
	[Fact]
	public void BaseXEncodesAndDecodesBackAndRefusesCharactersOutsideItsAlphabet()
	{
		Assert.Equal("Hzn+mJB", BaseX.Encode(1234567890123L, 64));
		Assert.Equal(1234567890, BaseX.Decode(BaseX.Encode(1234567890, 62), 62));
		Assert.Equal(63, BaseX.Decode("/", 64));
		Assert.Throws<ArgumentOutOfRangeException>(() => BaseX.Decode("a-b", 64));
		Assert.Throws<ArgumentOutOfRangeException>(() => BaseX.Symbol(64));
	}

	class CountingTask : ITask
	{
		public int executed, polls;
		public void Execute() { executed++; }
		public bool isDone { get { return ++polls > 2; } }
	}

	[Fact]
	public void AsyncTaskExecutesItsTaskOnceAndYieldsUntilItIsDone()
	{
		var task = new CountingTask();
		IEnumerator run = new AsyncTask(task).GetEnumerator();
		int steps = 0;
		while (run.MoveNext()) { Assert.Same(task, run.Current); steps++; }
		Assert.Equal(1, task.executed);
		Assert.Equal(2, steps);
	}

	public class SignalCounter : MonoBehaviour
	{
		public int signals;
		void OnSignal() { signals++; }
	}

	[Fact]
	public void ReceiverItemSignalsItsReceiverAfterTheDelay()
	{
		EngineHost.Reset();
		var receiver = new GameObject("receiver").AddComponent<SignalCounter>();
		var sender = new GameObject("sender").AddComponent<SignalCounter>();
		var item = new ReceiverItem { receiver = receiver.gameObject, delay = 0.5f };
		sender.StartCoroutine(item.SendWithDelay(sender));
		EngineHost.Step(0.3f);
		Assert.Equal(0, receiver.signals);
		EngineHost.Step(0.3f);
		Assert.Equal(1, receiver.signals);
		Assert.Empty(EngineHost.Exceptions);
	}
}
