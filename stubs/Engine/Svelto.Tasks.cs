// Stand-in for Svelto.Tasks (ITask, SerialTasks): not the vendor's code; only the members the scripts call.
using System.Collections;
using System.Collections.Generic;

namespace Svelto.Tasks
{
	public interface ITask
	{
		void Execute();
		bool isDone { get; }
	}

	// runs the added tasks one after another, each to its end, in the order added; while one enumerator is running
	// them, another one ends at once (the running one also takes the tasks added meanwhile)
	public class SerialTasks : IEnumerable
	{
		readonly Queue<IEnumerator> tasks = new Queue<IEnumerator>();
		bool running;

		public void Add(IEnumerator task) { tasks.Enqueue(task); }

		public IEnumerator GetEnumerator()
		{
			if (running) yield break;
			running = true;
			try
			{
				while (tasks.Count > 0)
				{
					IEnumerator task = tasks.Dequeue();
					while (task.MoveNext()) yield return task.Current;
				}
			}
			finally { running = false; }
		}
	}
}
