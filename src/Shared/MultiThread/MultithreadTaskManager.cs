using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace Shared.MultiThread
{
	/// <summary>
	/// Singleton pool of worker threads that pull tasks from a shared FIFO list. Callbacks run on
	/// worker threads, so they must not use the Unity API.
	/// </summary>
	public class MultithreadTaskManager : MonoBehaviour
	{
		#region Structs

		public class ThreadInfo
		{
			public int index = 0;
			public Thread thread = null;
			/// <summary>
			/// Set after each task and never reset here.
			/// </summary>
			public ManualResetEvent workFinishedEvent = null;		// Event to notify work is done and we can retrieve the data from the task
			public Task task;
		}

		public struct Task
		{
			public object argumentObj;					// Argument sent to the worker method and will be also returned in the callback if you need data
			public TaskWorkDelegate workCallback;		// Work to be executed in the thread
			public TaskFinishedDelegate finishCallback; // Callback executed when work is finished

			public Task(object argumentObj, TaskWorkDelegate workCallback, TaskFinishedDelegate finishCallback)
			{
				this.argumentObj = argumentObj;
				this.workCallback = workCallback;
				this.finishCallback = finishCallback;
			}

			public void Set(object argumentObj, TaskWorkDelegate workCallback, TaskFinishedDelegate finishCallback)
			{
				this.argumentObj = argumentObj;
				this.workCallback = workCallback;
				this.finishCallback = finishCallback;
			}

			public void Reset()
			{
				argumentObj = null;
				workCallback = null;
				finishCallback = null;
			}
		}

		#endregion

		#region Variables

		public int numThreads = 6;

		/// <summary>
		/// Shared across every instance. Only one manager is expected to own workers.
		/// </summary>
		private static MultithreadTaskManager instance = null;
		private static readonly object lockerObj = new object();

		private ThreadInfo[] threads;
		private List<Task> pendingTasks;

		private bool canUseMultithread;

		#endregion

		#region Properties

		public static MultithreadTaskManager Instance { get { return instance; } }

		#endregion

		#region Unity Interface

		private void Start()
		{
			// Duplicates destroy themselves; OnDestroy still runs for them, but EndAllThreads does
			// nothing because their threads are null.
			if (instance != null && instance != this)
			{
				// Destroy us since we already have an instance
				Destroy(gameObject);
				return;
			}

			instance = this;
			DontDestroyOnLoad(gameObject);

			Init();
		}

		private void OnDestroy()
		{
			EndAllThreads();
		}

		#endregion

		#region Public Methods

		// Will also create it from scratch if it's not existing
		public static MultithreadTaskManager Create()
		{
			if (instance != null)
			{
				// We already have an instance
				return instance;
			}

			instance = Object.FindObjectOfType<MultithreadTaskManager>();
			if (instance == null)
			{
				// It didn't exist making this static instantiates it
				instance = new GameObject("Multithread Task Manager").AddComponent<MultithreadTaskManager>();
				// Init runs here as well as in Start; the null check on threads stops the workers
				// being created twice.
				instance.Init();
			}

			return instance;
		}

		// Non blocking call, sends a work request to the manager so a thread can execute
		// the task we explained to it. If multithread is disabled, the task will be
		// blocking. We also return some data from the worker task later after it is done
		// so you may retrieve it
		public void ExecuteTask(object argumentObj, TaskWorkDelegate workCallback, TaskFinishedDelegate finishCallback)
		{
			// canUseMultithread stays false until Init has run in play mode, so tasks run inline
			// on the caller in edit mode.
			if (canUseMultithread)
			{
				// Add a new task and let the worker threads pick it up
				Task task = new Task(argumentObj, workCallback, finishCallback);

				lock (lockerObj)
				{
					pendingTasks.Add(task);
					// Wakes one waiting worker per task.
					Monitor.Pulse(lockerObj);
				}
			}
			else
			{
				// We can't do multithread so just to the work synchronously
				System.Exception exception = null;
				try
				{
					workCallback(argumentObj);
				}
				catch(System.Exception e)
				{
					exception = e;
				}

				// finishCallback is always called and must not be null on this path.
				finishCallback(argumentObj, exception);
			}
		}

		#endregion

		#region Threading Methods

		private void Init()
		{
			// In edit mode no threads are created and canUseMultithread stays false.
			if (threads != null || Application.isPlaying == false)
				return;
			
			// Cache this value from main thread, since Application.isPlaying is unreliable on worker threads (if the start of the job is on frame change)
			canUseMultithread = Application.isPlaying;

			// Ensure a minimum of a single worker thread
			numThreads = Mathf.Max(1, numThreads);

			// Allocate the list of pending tasks and create our worker threads
			pendingTasks = new List<Task>(16);	// Let's start with an initial capacity of 16

			threads = new ThreadInfo[numThreads];
			for (int i = 0; i < numThreads; ++i)
			{
				threads[i] = new ThreadInfo();
				threads[i].index = i;
				threads[i].task.Reset();
				threads[i].thread = new Thread(WorkThread);
				threads[i].thread.Name = "Task Worker " + (i + 1);
				threads[i].workFinishedEvent = new ManualResetEvent(false);
				threads[i].thread.Start(threads[i]);
			}
		}

		private void EndAllThreads()
		{
			if (threads == null)
				return;
			
			// Each worker leaves its loop once threads is null, after the task it is running.
			lock (lockerObj)
			{
				threads = null;
				Monitor.PulseAll(lockerObj);
			}
		}

		private static void WorkThread(object obj)
		{
			// Workers read the static instance, so Init must only run after instance has been
			// assigned.
			MultithreadTaskManager manager = Instance;

			ThreadInfo threadInfo = obj as ThreadInfo;
			Task task = new Task();

			bool doWork;
			while (manager.threads != null)
			{
				lock (lockerObj)
				{
					// Release lock and reacquire on pulse
					while (manager.pendingTasks.Count == 0 && manager.threads != null)
					{
						// Wait sits in a loop to cope with wakeups when no task is queued.
						Monitor.Wait(lockerObj);
					}

					if (manager.pendingTasks.Count > 0)
					{
						task = manager.pendingTasks[0];
						manager.pendingTasks.RemoveAt(0);
						doWork = true;
					}
					else
					{
						doWork = false;
					}
				}

				// Do work outside the lock
				if (doWork)
				{
					threadInfo.task = task;

					// A task with no work callback is dropped and its finish callback is never
					// called.
					if(task.workCallback != null)
					{
						System.Exception exception = null;
						try
						{
							task.workCallback(task.argumentObj);
						}
						catch(System.Exception e)
						{
							// There was an error executing the job, we can't throw unhandled exceptions here
							// so pass the exception object to the callback
							exception = e;
						}
						finally
						{
							if(task.finishCallback != null)
							{
								// Notify main thread that the task has been done. An exception from the callback
								// is logged, so it does not end this worker.
								try
								{
									task.finishCallback(task.argumentObj, exception);
								}
								catch(System.Exception e)
								{
									Logger.LogError(LogChannels.GameLogic, "Error in task finish callback: " + e.ToString());
								}
							}
						}

						threadInfo.workFinishedEvent.Set();
					}

					task.Reset();
				}
			}
		}

		#endregion
	}
}
