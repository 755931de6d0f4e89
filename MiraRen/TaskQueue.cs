using System;
using System.Collections.Concurrent;
using System.Threading;

namespace MiraRen;
public class TaskQueue<T> {

	private readonly ConcurrentQueue<T> queTasks = new ConcurrentQueue<T>();
	private Timer tmrTasks;

	/// <summary>
	/// Milliseconds between batches; it is read each time a timer is armed.
	/// </summary>
	public int Delay = 4_000;

	private readonly SemaphoreSlim TimerSemaphore = new SemaphoreSlim(1, 1);
	private readonly SemaphoreSlim TaskSemaphore = new SemaphoreSlim(1, 1);

	/// <summary>
	/// Receives a task to add and a client/session (if this class supports multiple sessions, which it doesn't at the moment).
	/// </summary>
	public Action<T, object> DoTask;

	/// <summary>
	/// Wraps a series of repeated tasks to do them all at once, with all wrappings concluding before any other tasks are done.
	/// </summary>
	public Action<Action<object>> DoTaskGroup;

	public bool StartImmediately;

	public TaskQueue() {
	}

	public void AddTask(T addMe) {
		queTasks.Enqueue(addMe);
		InvokeAfterInterval(false);
	}

	private void InvokeAfterInterval(bool overwrite) {
		// A plain add never reschedules an armed timer, so adds arriving in a burst share one
		// batch.
		if (!overwrite && (tmrTasks != null)) { return; }
		if (PauseFlag) { return; }

		// Wait(0) skips scheduling when PauseTimer or another scheduler holds the lock. The task
		// is still queued, and the next flush or Unpause picks it up.
		if (!TimerSemaphore.Wait(0)) { return; }
		// The pause flag is checked again inside the lock because PauseTimer may have set it
		// between the first check and the lock.
		if (PauseFlag) { TimerSemaphore.Release(); return; }
		try {

			if (tmrTasks != null) {
				if (overwrite) {
					tmrTasks.Dispose();
					tmrTasks = null;
				} else {
					return;
				}
			}

			if (!queTasks.IsEmpty) {
				var count = Delay;
				// StartImmediately only applies to the first batch; batches that follow a flush
				// always wait Delay.
				if (!overwrite && StartImmediately) {
					count = 0;
				}
				// A period of -1 makes the timer fire once; the next batch is re-armed from
				// _Flush.
				tmrTasks = new Timer(_Flush, null, count, -1);
			}
		} finally {
			TimerSemaphore.Release();
		}
	}

	private void DoAsManyTasksAsPossible(object passed) {
		var valueOK = queTasks.TryDequeue(out var item);

		while (valueOK) {
			DoTask(item, passed);
			valueOK = queTasks.TryDequeue(out item);
		}
	}

	private void _Flush(object state) {
		// Only one batch runs at a time; an overlapping flush returns at once and leaves its items
		// to the running batch.
		if (!TaskSemaphore.Wait(0)) { return; }
		try {
			if (DoTaskGroup != null) {
				DoTaskGroup(DoAsManyTasksAsPossible);
			} else {
				DoAsManyTasksAsPossible(null);
			}

			//Automatically starting the next one
			InvokeAfterInterval(true);
		} finally {
			TaskSemaphore.Release();
		}
	}

	/// <summary>
	/// Pauses the timer to ensure that any previous task finished, and also that another task isn't allowed to start for a certain amount of time. If called multiple times, timeouts stack.
	/// </summary>
	/// <param name="millisecondsToWait"></param>
	public void PauseTimer(int millisecondsToWait) {
		TimerSemaphore.Wait();
		try {
			if (tmrTasks != null) {
				tmrTasks.Dispose();
				tmrTasks = null;
			}
			PauseFlag = true;
			// Blocks for up to millisecondsToWait so that a running batch can finish. Batches stay
			// blocked until Unpause.
			if (TaskSemaphore.Wait(millisecondsToWait)) {
				//The running task finished within the given time
				TaskSemaphore.Release();
			}
		} finally {
			TimerSemaphore.Release();
		}
	}

	bool PauseFlag = false;
	public void Unpause() {
		if (!PauseFlag) { return; }
		PauseFlag = false;
		if (!queTasks.IsEmpty) { InvokeAfterInterval(false); }
	}

	public void Flush() {
		_Flush(null);
	}
}
