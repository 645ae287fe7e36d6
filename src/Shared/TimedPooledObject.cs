using UnityEngine;

namespace Shared
{
	/// <summary>
	/// Recess a pooled object module to the pool after a certain time
	/// </summary>
	public class TimedPooledObject : PooledObject
	{
		public float duration = 1f;

		private float timer;
		public float Timer { get { return timer; } }

		void Update()
		{
			float dt = Time.deltaTime;
			DoUpdate(dt);
		}

		public override void Reset()
		{
			// Pop resets this, so each reuse restarts the countdown.
			timer = 0f;
		}

		protected virtual void DoUpdate(float dt)
		{
			// Uses scaled delta time, so a zero timeScale halts the countdown. A duration of 0
			// releases on the first update.
			timer += dt;
			if(timer >= duration)
			{
				Release();
			}
		}
	}

}
