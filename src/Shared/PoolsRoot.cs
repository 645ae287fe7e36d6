/*
 * A single scene object under which pools place their containers, kept across scene loads.
 * InstanceGameObj and Create reuse the known instance, then look for one in the scene, and only
 * then create a new "Pools" object. Awake destroys the object of any other PoolsRoot that wakes
 * while one is already set.
 */
using UnityEngine;
using Steamworks;

namespace Shared
{
	public class PoolsRoot : MonoBehaviour
	{
		private static PoolsRoot instance;

		public static PoolsRoot Instance { get { return instance; } }

		public static GameObject InstanceGameObj
		{
		    get
		    {
		        if (instance == null)
		        {
		            instance = Create();
		        }
		        return instance.gameObject;
		    }
		}

		public static PoolsRoot Create()
		{
		    if (instance == null)
		    {
		        instance = GameObject.FindObjectOfType<PoolsRoot>();
		        if (instance == null)
		        {
		            GameObject go = new GameObject("Pools");
		            instance = go.AddComponent<PoolsRoot>();
		        }
		    }
		    return instance;
		}
		
		void Awake()
		{
			if (instance != null && instance != this)
			{
			    Destroy(gameObject);
			    return;
			}
			
			instance = this;
			// Keeps the root and the pool containers under it alive across scene changes.
			DontDestroyOnLoad(gameObject);
		}
	}
}
