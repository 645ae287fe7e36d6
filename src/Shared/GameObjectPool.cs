/*
 * Keeps inactive copies of one prefab under a container object so they can be reused instead of
 * instantiated each time. The container is created inactive and parented to the given transform or
 * to the shared PoolsRoot object, which hides every instance that sits in it. Every instance has
 * its PooledObject components pointed at this pool so they can return themselves through Push. Pop
 * detaches an instance and resets its ResetteableComp components before handing it out.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Shared
{
	/// <summary>
	/// A prefab pool
	/// </summary>
	public class GameObjectPool
	{
		public const int DefaultPoolSize = 8;
		public const int DefaultPoolInitialSize = 4;

		protected GameObject prefab;

		protected Transform poolParent;
		protected List<GameObject> objs;

		public GameObject Prefab { get { return prefab; } }

		public GameObjectPool(GameObject prefab) :
			this(prefab, null, DefaultPoolSize, DefaultPoolInitialSize) {}
		
		public GameObjectPool(GameObject prefab, int poolSize, int poolInitialSize) :
			this(prefab, null, poolSize, poolInitialSize) {}
		
		public GameObjectPool(GameObject prefab, Transform parent, int poolSize, int poolInitialSize)
		{
			this.prefab = prefab;
			
			GameObject poolsRoot = PoolsRoot.InstanceGameObj;

			GameObject go = new GameObject("Pool " + prefab.name);
			// An inactive container makes every child under it inactive in the hierarchy.
			go.SetActive(false);

			poolParent = go.transform;

			if (parent == null)
			{
				parent = poolsRoot.transform;
			}
			poolParent.parent = parent;
			// poolSize only sets the list's starting capacity; the list grows past it as needed.
			objs = new List<GameObject>(poolSize);
			
			// Pre-creates poolInitialSize instances, 4 with the default constructor.
			for (int i = 0; i < poolInitialSize; i++)
			{
				GameObject newGo = Object.Instantiate<GameObject>(prefab);
				PooledObject[] pooledObjs = newGo.GetComponentsInChildren<PooledObject>(true);
				foreach(PooledObject pooledObj in pooledObjs)
				{
					pooledObj.Init(this);
				}
				newGo.transform.parent = poolParent.transform;
				Push(newGo);
			}
		}

		/// <summary>
		/// Only destroys instances currently in the pool and the pool's container; ones handed out
		/// by Pop are left alone.
		/// </summary>
		public void DestroyPool()
		{
			while(objs.Count > 0)
			{
				GameObject lastObj = objs[objs.Count - 1];
				objs.RemoveAt(objs.Count - 1);
				Object.Destroy(lastObj);
			}

			Object.Destroy(poolParent.gameObject);
			prefab = null;
		}

		public GameObject Pop()
		{
			GameObject g = null;
			if(objs.Count > 0)
			{
				// Takes from the end, so the most recently pushed object is reused first.
				g = objs[objs.Count - 1];
				objs.RemoveAt(objs.Count - 1);
			}
			else
			{
				// An empty pool makes a new instance instead of failing.
				g = Object.Instantiate<GameObject>(prefab);
				g.transform.parent = poolParent;
				PooledObject[] pooledObjs = g.GetComponentsInChildren<PooledObject>(true);
				foreach(PooledObject pooledObj in pooledObjs)
				{
					pooledObj.Init(this);
				}
			}

			if(g != null)
			{
				ResetteableComp[] resetteables = g.GetComponentsInChildren<ResetteableComp>(true);
				foreach(ResetteableComp resetteable in resetteables)
				{
					resetteable.Reset();
				}
				// Unparenting from the inactive container lets the object become active in the
				// hierarchy, provided its own active flag is set.
				g.transform.parent = null;
			}
			else
			{
				Logger.LogErrorFormat(LogChannels.GameLogic, "Can't pop an object from pool prefab = {0}", prefab.name);
			}

			return g;
		}

		public void Push(GameObject obj)
		{
			// Reparenting under the inactive container hides the object; its state is reset later,
			// on Pop.
			obj.transform.parent = poolParent;
			objs.Add(obj);
		}
	}
}
