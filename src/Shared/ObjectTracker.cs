/*
 * Keeps at most one MonoBehaviour per type in a static dictionary, as a type-keyed lookup for
 * single objects. The key is the generic argument T, not the object's runtime type, so an object
 * registered under a base type can only be fetched with that same type. Registering a different
 * object under a type already in use replaces the old one and logs a warning.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Steamworks;

namespace Shared
{
	/// <summary>
	/// Class states that also tracks objects that might be of interest
	/// </summary>
	public static class ObjectTracker
	{
		static ObjectTracker()
		{
			registeredObjects = new Dictionary<System.Type, MonoBehaviour>(64);
		}

		public static void RegisterObject<T>(T obj) where T : MonoBehaviour
		{
			Type t = typeof(T);
			if(!registeredObjects.ContainsKey(t))
			{
				registeredObjects.Add(t, obj);
			}
			else
			{
				if(registeredObjects[t] != obj)
				{
					registeredObjects[t] = obj;
					Logger.LogWarning(string.Format("There's another object of type {0} already registered! Overwriting it", t));
				}
			}
		}

		public static void UnregisterObject<T>(T obj) where T : MonoBehaviour
		{
			Type t = typeof(T);
			// Removes the entry only when it holds this exact object, so an old object
			// unregistering cannot evict its replacement.
			if(registeredObjects.ContainsKey(t) && registeredObjects[t] == obj)
			{
				registeredObjects.Remove(t);
			}
		}

		public static T GetObject<T>() where T : MonoBehaviour
		{
			Type t = typeof(T);
			MonoBehaviour m;
			registeredObjects.TryGetValue(t, out m);
			// Returns null when nothing is registered for T.
			return m as T;
		}

		private static Dictionary<System.Type, MonoBehaviour> registeredObjects;
	}
}
