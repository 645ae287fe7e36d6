using UnityEngine;

public class XboxOneAppStatusManager : MonoBehaviour
{
    // Use this for initialization
    void Start()
    {
        // we're not used
        gameObject.SetActive(false);
        // Deactivating first stops its other components from running for the rest of the frame
        // before the object is destroyed.
        Destroy(gameObject);
    }
}
