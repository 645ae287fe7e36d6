//--------------------------------
//File operations
//--------------------------------
public delegate void LoadOpFinishedDelegate(bool success, byte[] fileContents, int length);
/// <summary>
/// Gives only whether the save succeeded, with no data returned.
/// </summary>
public delegate void SaveOpFinishedDelegate(bool success);

//--------------------------------
//Steam
//--------------------------------
//App delegate
public delegate void SteamAppDelegate(SteamAppManager appMgr);

//Controller disconnected
public delegate void SteamControllerDisconnectedDelegate(SteamAppManager appMgr, int controllerId);


//--------------------------------
//Switch
//--------------------------------
//Next manager
public delegate void SwitchNexManagerDelegate();

//----------------------------------
//App
//----------------------------------

//Background state
public delegate void BackgroundStateChangedDelegate(bool isRunningInBackground);


//----------------------------------
//Win 10 store
//----------------------------------

//Lifetime event for windows store
public delegate void Win10LifetimeEventDelegate();


//--------------------------------
//Xbox, Xbox One
//--------------------------------
//Controller interfaces
public delegate void ControllerDisconnectedDelegate();

//When we use the xbox one class and a connection builder
public delegate void XboxOneConnectionDelegate(XboxOneConnectedStorageHelper connectionStorage, bool success);
