using UnityEngine;


/// <summary>
/// Stub that removes only this component, leaving its GameObject in place.
/// </summary>
public class PSVitaAppManager : MonoBehaviour
{
    void Start()
    {
        // we're not used anymore, so destroy ourselves
        Destroy(this);
    }
}
