/*
 * Stands in as a user manager that signs the user in at once. UserSignIn stores the input type and
 * callback, reports success straight away and returns true. Start keeps a single persistent
 * instance. OnApplicationQuit closes the log file through Logger.ShutDown. SetRichPresenceString
 * and Update do nothing.
 */
using UnityEngine;

public delegate void GenericUserManagerDelegate(bool success, GenericUserManager sender);

public class GenericUserManager : MonoBehaviour
{
    static GenericUserManager instance;
    Shared.Inputs.InputType inputType;
    GenericUserManagerDelegate userSignedInCallback;

    public static GenericUserManager Instance
    {
        get
        {
            return instance;
        }
    }

    /// <summary>
    /// Always builds a new object and overwrites instance, even if one already exists. The new
    /// object's Start then sees itself as the instance and keeps running.
    /// </summary>
    public static GenericUserManager Create()
    {
        GenericUserManager result = new GameObject("Generic User Manager").AddComponent<GenericUserManager>();
        instance = result;
        return instance;
    }

    /// <summary>
    /// Holds the input type from the last UserSignIn, or the enum's default value before any
    /// sign-in.
    /// </summary>
    public Shared.Inputs.InputType DefaultInputType
    {
        get { return inputType; }
    }

    GenericUserManagerDelegate UserSignedInCallback
    {
        get { return userSignedInCallback; }
    } 

    void Start()
    {
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }

        instance = this;
        DontDestroyOnLoad(gameObject);

        Init();
    }

    void Update()
    {
        // Do nothing.
    }

    void OnApplicationQuit()
    {
        // Triggered when the game application shuts down
        Logger.ShutDown();
    }


    private void Init()
    {
        Logger.Log("Initializing Generic User Manager");
    }

    /// <summary>
    /// The callback runs synchronously, always with success true, before this method returns.
    /// </summary>
    public bool UserSignIn(Shared.Inputs.InputType inputType, GenericUserManagerDelegate userSignedInCallback)
    {
        bool result = true;

        this.inputType = inputType;
        this.userSignedInCallback = userSignedInCallback;

        GenericUserManagerDelegate callback = userSignedInCallback;
        userSignedInCallback = null;
        if (callback != null)
            callback(true, this);

        return result;
    }

    public void SetRichPresenceString(string str)
    {
    }
}
