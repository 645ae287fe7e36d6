/*
 * Remembers the pool that created its object; Release pushes the object back to that pool or, when
 * there is none, destroys it. The pool calls Init on each instance it creates, which also resets
 * the component.
 */
using UnityEngine;

namespace Shared
{
	public class PooledObject : ResetteableComp
	{
		private GameObjectPool pool;
		public GameObjectPool Pool { get { return pool; } }

		public virtual void Init(GameObjectPool pool)
		{
			this.pool = pool;
			Reset();
		}

		public override void Reset()
		{
			// do nothing, subclasses will reset their state here
		}

		public virtual void Release()
		{
			if(pool != null)
			{
				pool.Push(this.gameObject);
			}
			else
			{
				Destroy(this.gameObject);
			}
		}
	}
}
