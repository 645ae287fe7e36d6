using UnityEngine;


/// <summary>
/// Stub that removes its whole GameObject on start.
/// </summary>
public class SwitchAppManager : MonoBehaviour
{
    // Use this for initialization
    void Start()
    {
        // we're not used anymore, so destroy ourselves
        Destroy(gameObject);
    }
}
