/*
 * Destroys its own whole GameObject as soon as Start runs.
 */
using UnityEngine;

using Shared;


public class SwitchNexManager : MonoBehaviour
{
    void Start()
    {
        // we're not used
        Destroy(gameObject);
    }
}
