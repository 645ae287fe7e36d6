/*
 * Queues save and load requests and runs them one at a time from Update, using asynchronous
 * FileStream calls and Steam Remote Storage. Each save passes through a small state machine that
 * raises ShowHideSaveIconEvent around the write. The FileStream completion callbacks only set
 * Result and Finished on the job. Update polls Finished, then on the main thread copies a finished
 * save to the cloud and invokes the caller's callback. Loads try a synchronous Steam cloud read
 * first and fall back to the local file. One persistent instance is kept, reached through Instance
 * and the static Save helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Steamworks;
using Shared;
using UnityEngine;

namespace Shared.IO
{
    [DisallowMultipleComponent]
    public class SaveSystem : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance whose Start runs; until then it is null and the static Save
        /// overloads drop their requests.
        /// </summary>
        private static SaveSystem instance = null;
        public static SaveSystem Instance { get { return instance; } }

        public static readonly string GameName = GameConstants.GameName;
        /// <summary>
        /// MaxFileSize is 1048576 bytes. DefaultBufferSize, 102400 bytes, is the buffer DoLoadJob
        /// allocates, so a single load returns at most that many bytes.
        /// </summary>
        public const int MaxFileSize = 1024*1024;
        public const int AutoSaveSlot = 0;
        public const int AchievementsSlot = 1;
        public const int MaxSlots = 10;
        public const int DefaultBufferSize = 1024*100;

        /// <summary>
        /// These are the seconds the icon is shown before and after the write, and the seconds
        /// SavingToFile waits for Finished before forcing ErrorSaveTimeout. All are counted in
        /// unscaled time.
        /// </summary>
        public float timeToShowSaveIconPreSave = 0.1f;
        public float timeToShowSaveIconPostSave = 0.05f;
        public float saveTimeout = 10.0f;

        /// <summary>
        /// A queued write whose Finished and Result are set by DoSaveJob, OnFinishedWriting,
        /// OnSteamFileWriteCompleted or the timeout in Update; Update reads them to decide when the
        /// job is done.
        /// </summary>
        public class SaveJob
        {
            public bool Finished { get; internal set; }
            public SaveResult Result { get; internal set; }

            public string filename = "";
            public byte[] contents;
            public bool checkSpaceInSave = true;
            public SaveSystemDelegate saveFinishedCallback;
            public bool saveToCloud;
            /// <summary>
            /// Opened by DoSaveJob; OnFinishedWriting ends the write on it and closes it.
            /// </summary>
            internal FileStream file = null;
            public int slot = 0;
            public bool showDialog = false;

            public SaveJob()
            {
                Finished = false;
                Result = SaveResult.Ok;
            }

            public SaveJob(string filename, byte[] contents, bool saveToCloud, bool checkForSpace, int slot, bool showDialog, SaveSystemDelegate saveFinishedCallback)
            {
                this.filename = filename;
                this.contents = contents;
                this.saveToCloud = saveToCloud;
                this.checkSpaceInSave = checkForSpace;
                this.saveFinishedCallback = saveFinishedCallback;
                this.showDialog = showDialog;

                Finished = false;
                Result = SaveResult.Ok;
            }
        }

        /// <summary>
        /// A queued read; DoLoadJob replaces contents with a fresh buffer, success trims it to the
        /// bytes read, and every failure path leaves it null.
        /// </summary>
        public class LoadJob
        {
            public bool Finished { get; internal set; }
            public SaveResult Result { get; internal set; }

            public string filename = "";
            public byte[] contents;
            public LoadSystemDelegate loadFinishedCallback;
            internal FileStream file = null;
            public int slot = 0;
            public bool showDialog = false;

            public LoadJob()
            {
                Finished = false;
                Result = SaveResult.Ok;
            }

            public LoadJob(string filename, byte[] contents, int slot, bool showDialog, LoadSystemDelegate loadFinishedCallback)
            {
                this.filename = filename;
                this.contents = contents;
                this.loadFinishedCallback = loadFinishedCallback;
                this.showDialog = showDialog;

                Finished = false;
                Result = SaveResult.Ok;
            }
        }

        /// <summary>
        /// Saves are taken from the front of pendingFiles, so they run in request order. Loads use
        /// their own queue and are driven independently, so a save and a load can be in flight at
        /// the same time.
        /// </summary>
        private SaveJob currentJob;
        private List<SaveJob> pendingFiles = new List<SaveJob>();

        private LoadJob currentLoad;
        private List<LoadJob> pendingLoads = new List<LoadJob>();

        public enum State
        {
            Idle,
            ShowingIcon,
            SavingToFile,
            PostShowIcon
        }
        /// <summary>
        /// Only Update changes state; timer counts unscaled seconds since the last transition that
        /// reset it.
        /// </summary>
        private State state = State.Idle;
        public State SaveState { get { return state; } }
        private float timer;

        private bool savesCancelledForNotEnoughSpace = false;


        public delegate void ShowSaveIconDelegate(bool show);
        public event ShowSaveIconDelegate ShowHideSaveIconEvent;

        private void Start()
        {
            // A second SaveSystem destroys its own GameObject, keeping the first, which survives
            // scene loads through DontDestroyOnLoad.
            if (instance != null && instance != this)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            instance = this;
            UnityEngine.Object.DontDestroyOnLoad(gameObject);

            Logger.Log(LogChannels.IO, "Initializing Save System");

            // Registers the Steam read and write handlers, which act on whatever currentLoad and
            // currentJob are when Steam delivers the callback.
            readFinishedCallback = Callback<RemoteStorageFileReadAsyncComplete_t>.Create(OnSteamFileReadCompleted);
            writeFinishedCallback = Callback<RemoteStorageFileWriteAsyncComplete_t>.Create(OnSteamFileWriteCompleted);
        }

        private void Update()
        {
            // Unscaled time keeps saves and their timeout advancing while Time.timeScale is 0.
            float dt = Time.unscaledDeltaTime;
            timer += dt;
            switch(state)
            {
                case State.Idle:
                {
                    if(pendingFiles.Count > 0)
                    {
                        currentJob = pendingFiles[0];
                        pendingFiles.RemoveAt(0);

                        state = State.ShowingIcon;
                        timer = 0.0f;
                    }
                    else
                    {
                        // The event is raised with false on every idle frame, not once.
                        HideIcon();
                    }
                    break;
                }

                case State.ShowingIcon:
                {
                    // The icon is raised on each frame of this state and stays up through
                    // SavingToFile and PostShowIcon, since only Idle hides it.
                    ShowIcon();
                    if(timer >= timeToShowSaveIconPreSave)
                    {
                        // DoSaveJob returns right after BeginWrite; completion arrives through
                        // OnFinishedWriting, possibly on another thread, and is seen here only by
                        // polling Finished.
                        DoSaveJob(currentJob);

                        state = State.SavingToFile;
                        timer = 0.0f;
                    }
                    break;
                }

                case State.SavingToFile:
                {
                    // Also covers a job that DoSaveJob skipped without starting a write, since
                    // that job never becomes Finished on its own.
                    if(timer >= saveTimeout)
                    {
                        currentJob.Finished = true;
                        currentJob.Result = SaveResult.ErrorSaveTimeout;
                    }
                    if(currentJob.Finished)
                    {
                        // timer is not reset on entering PostShowIcon, so the post-save wait
                        // counts from the start of the write. For example, a write that took 0.2 s
                        // already exceeds the default 0.05 s, and the next frame returns to Idle.
                        state = State.PostShowIcon;

                        // The cloud copy is attempted whatever the local Result was.
                        if(currentJob.saveToCloud)
                            SaveToCloud(currentJob);

                        // Runs on the main thread after the cloud copy, with the final Result.
                        if(currentJob.saveFinishedCallback != null)
                            currentJob.saveFinishedCallback(currentJob, currentJob.Result);
                    }
                    break;
                }

                case State.PostShowIcon:
                {
                    if(timer >= timeToShowSaveIconPostSave)
                    {
                        state = State.Idle;
                        timer = 0.0f;
                    }
                    break;
                }
            }

            UpdateLoadAsync();

            if(currentLoad != null)
            {
                // A finished load is delivered, cleared and followed by a return, so the next
                // queued load starts no sooner than the following frame.
                if(currentLoad.Finished)
                {
                    if(currentLoad.loadFinishedCallback != null)
                        currentLoad.loadFinishedCallback(currentLoad, currentLoad.Result);
                    currentLoad = null;
                    return;
                }
            }
            else
            {
                if(pendingLoads.Count > 0)
                {
                    currentLoad = pendingLoads[0];
                    pendingLoads.RemoveAt(0);

                    // DoLoadJob may finish the job at once, after a cloud read or an exception, or
                    // leave it to OnFinishedReadingFile; a later frame's Finished check handles
                    // both cases.
                    DoLoadJob(currentLoad);
                }
            }
        }

        private void OnApplicationQuit()
        {
        }

        #region Visual show/hide save system
        private void ShowIcon()
        {
            if(ShowHideSaveIconEvent != null)
                ShowHideSaveIconEvent(true);
        }

        private void HideIcon()
        {
            if(ShowHideSaveIconEvent != null)
                ShowHideSaveIconEvent(false);
        }
        #endregion

        #region Reading / Loading code.
        /// <summary>
        /// These overloads default showDialog to false and the callback to null; nothing is read
        /// until Update dequeues the job.
        /// </summary>
        public void LoadFromFile(string filename, byte[] contents, int slot)
        {
            LoadFromFile(filename, contents, slot, false, null);
        }

        public void LoadFromFile(string filename, byte[] contents, int slot, bool showDialog)
        {
            LoadFromFile(filename, contents, slot, showDialog, null);
        }
        
        public void LoadFromFile(string filename, byte[] contents, int slot, bool showDialog, LoadSystemDelegate loadFinishedCallback)
        {
            LoadJob job = new LoadJob(filename, contents, slot, showDialog, loadFinishedCallback);

            pendingLoads.Add(job);
            Logger.Log(LogChannels.IO, "Starting loading file " + job.filename + " from disk");
            // Enabling the component and its GameObject ensures Update runs to drain the queues.
            enabled = true;
            gameObject.SetActive(true);
        }


        public void DoLoadJob(LoadJob job)
        {
            try
            {
                job.contents = new byte[DefaultBufferSize];
                bool loadSuccess = false;

                // Steam cloud files are addressed by bare file name, so the directory is stripped.
                // If the read returns 300 bytes, those 300 bytes go into an exactly sized array
                // and the job finishes Ok without touching the local file.
                if(SteamRemoteStorage.IsCloudEnabledForApp() && SteamRemoteStorage.IsCloudEnabledForAccount())
                {
                    // Let's try to load from the steam cloud
                    string filename_stripped = System.IO.Path.GetFileName(job.filename);
                    int bytesread = SteamRemoteStorage.FileRead(filename_stripped, job.contents, DefaultBufferSize);
                    Logger.LogFormat(LogChannels.Steam, "Steam cloud file read for [{0}]. bytes read = {1}", filename_stripped, bytesread);

                    // Check that it succeeded
                    if(bytesread > 0)
                    {
                        loadSuccess = true;
                        byte[] contentsdata = new byte[bytesread];
                        Array.Copy(job.contents, contentsdata, bytesread);
                        job.contents = contentsdata;
                        job.Result = SaveResult.Ok;
                        job.Finished = true;
                    }
                }

                // Reached when the cloud is off or returned no bytes. FileMode.Open throws if the
                // file is missing, and the catch turns that into ErrorFileDoesNotExist; otherwise
                // OnFinishedReadingFile completes the read.
                if(!loadSuccess)
                {
                    job.file = new FileStream(job.filename, FileMode.Open);
                    job.file.BeginRead(job.contents, 0, DefaultBufferSize, OnFinishedReadingFile, job);
                }
            }
            catch(Exception ex)
            {
                // Any exception here, not only a missing file, becomes ErrorFileDoesNotExist with
                // null contents.
                Logger.LogWarning("Error loading file from: " + job.filename + ": " + ex.ToString());
                job.Result = SaveResult.ErrorFileDoesNotExist;
                job.Finished = true;
                job.contents = null;
            }
        }

        private void UpdateLoadAsync()
        {
            // Not used right now.
        }


        /// <summary>
        /// Starts an asynchronous write of all of job.contents, where FileMode.Create creates the
        /// file or truncates an existing one. A job skipped by the check below stays unfinished, so
        /// Update reports ErrorSaveTimeout after saveTimeout seconds.
        /// </summary>
        private void DoSaveJob(SaveJob job)
        {
            // Abort the save if we already don't have enough space (and we have checkForSpace set).
            if(savesCancelledForNotEnoughSpace && job.checkSpaceInSave)
                return;

            // Write file to disk
            FileStream file = null;
            try
            {
                file = new FileStream(job.filename, FileMode.Create);
                job.file = file;
                // The stream is closed in OnFinishedWriting; an exception while opening or
                // starting the write finishes the job with ErrorUnknown instead.
                file.BeginWrite(job.contents, 0, job.contents.Length, OnFinishedWriting, job);
                return;
            }
            catch(Exception)
            {
                job.Finished = true;
                job.Result = SaveResult.ErrorUnknown;
            }
        }
        

        /// <summary>
        /// These overloads default showDialog to false and the callback to null; the write starts
        /// only after Update moves the job through ShowingIcon.
        /// </summary>
        public void SaveToFile(string filename, byte[] contents, bool saveToCloud, int slot, bool checkForSpaceInSave)
        {
            SaveToFile(filename, contents, saveToCloud, slot, checkForSpaceInSave, false, null);
        }

        public void SaveToFile(string filename, byte[] contents, bool saveToCloud, int slot, bool checkForSpaceInSave, bool showDialog)
        {
            SaveToFile(filename, contents, saveToCloud, slot, checkForSpaceInSave, showDialog, null);
        }

        public void SaveToFile(string filename, byte[] contents, bool saveToCloud, int slot, bool checkForSpaceInSave, bool showDialog, SaveSystemDelegate saveFinishedCallback)
        {
            SaveJob job = new SaveJob(filename, contents, saveToCloud, checkForSpaceInSave, slot, showDialog, saveFinishedCallback);
            pendingFiles.Add(job);
            Logger.LogFormat(LogChannels.IO, "Saving to file {0}", job.filename);
            enabled = true;
            gameObject.SetActive(true);
        }


        /// <summary>
        /// FileStream completion callback. EndWrite rethrows any write error, which becomes
        /// ErrorUnknown, and the finally block closes the stream on every path.
        /// </summary>
        public void OnFinishedWriting(IAsyncResult result)
        {
            SaveJob job = result.AsyncState as SaveJob;
            if(job == null)
                return;

            try
            {
                job.file.EndWrite(result);
                job.Finished = true;
                job.Result = SaveResult.Ok;
            }
            catch(Exception)
            {
                // Result is set before Finished, so Update never reports the failed write as Ok.
                job.Result = SaveResult.ErrorUnknown;
                job.Finished = true;
                return;
            }
            finally
            {
                if(job.file != null)
                    job.file.Close();
            }
            Logger.Log("Finished saving file " + job.filename + " with result " + job.Result);
        }

        private void SaveToCloud(SaveJob job)
        {
            // Writes synchronously under the bare file name; a false result is only logged and
            // leaves the job's Result unchanged.
            if(SteamRemoteStorage.IsCloudEnabledForAccount() && SteamRemoteStorage.IsCloudEnabledForApp())
            {
                // only filenames without dir allowed
                string filename = System.IO.Path.GetFileName(job.filename);
                // the actual save operation
                bool success = SteamRemoteStorage.FileWrite(filename, job.contents, job.contents.Length);
                Logger.LogFormat(LogChannels.IO, "Written file [{0}] to Steam cloud. Success = {1}", filename, success);
            }
        }

        /// <summary>
        /// FileStream completion callback for DoLoadJob; for example, 2048 bytes read into the
        /// 102400-byte buffer yield a 2048-byte contents array.
        /// </summary>
        public void OnFinishedReadingFile(IAsyncResult ar)
        {
            LoadJob job = ar.AsyncState as LoadJob;
            Logger.LogVerbose(LogChannels.IO, "OnFinishedReadingFile. file = " + job.filename);

            if(job == null)
            {
                Logger.LogWarning(LogChannels.IO, "The load job should always have a valid value!");
                job = currentLoad;
            }

            // Starting at -1 means an exception from EndRead leaves bytesread non-positive, so the
            // finally block sets ErrorFileDoesNotExist; a zero-byte read from an empty file gets
            // the same result.
            int bytesread = -1;
            try
            {
                bytesread = job.file.EndRead(ar);

                if(bytesread > 0)
                {
                    // Copy data exactly
                    byte[] contents = new byte[bytesread];
                    Array.Copy(job.contents, contents, bytesread);
                    job.contents = contents;

                    Logger.LogVerbose(LogChannels.IO, "Success! buffer has " + job.contents.Length + " bytes");
                }
                else
                {
                    job.contents = null;
                    Logger.Log(LogChannels.IO, "Error! no data was loaded. Maybe it's an empty file?");
                }
            }
            catch(Exception ex)
            {
                Logger.LogWarning(LogChannels.IO, "Error loading info from file: " + job.filename + ": " + ex.ToString());
                job.contents = null;
            }
            finally
            {
                // Result is assigned before Finished, so Update never pairs a finished job with a
                // stale Result.
                if(job.file != null)
                    job.file.Close();
                job.file = null;
                job.Result = bytesread > 0 ? SaveResult.Ok : SaveResult.ErrorFileDoesNotExist;
                job.Finished = true;
            }
        }

        #region Steam read/write async callbacks
        /// <summary>
        /// The job finishes Ok only when Steam reports bytes and FileReadAsyncComplete fills a
        /// buffer of that size; otherwise it gets ErrorUnknown and null contents.
        /// </summary>
        public void OnSteamFileReadCompleted(RemoteStorageFileReadAsyncComplete_t callbackInfo)
        {
            Logger.LogVerboseFormat(LogChannels.Steam, "OnSteamFileReadCompleted callback. Result = {0}, Handle = {1}, Bytes Read = {2}",
                callbackInfo.m_eResult, callbackInfo.m_hFileReadAsync, callbackInfo.m_cubRead);
            currentLoad.Finished = true;

            bool success = false;
            if(callbackInfo.m_cubRead > 0)
            {
                currentLoad.contents = new byte[callbackInfo.m_cubRead];
                
                if(SteamRemoteStorage.FileReadAsyncComplete(callbackInfo.m_hFileReadAsync, currentLoad.contents, callbackInfo.m_cubRead))
                {
                    currentLoad.Result = SaveResult.Ok;
                    success = true;
                }
            }
            if(!success)
            {
                currentLoad.Result = SaveResult.ErrorUnknown;
                currentLoad.contents = null;
            }

            readAsyncHandle = SteamAPICall_t.Invalid;
        }

        /// <summary>
        /// Sets currentJob to Ok when Steam reports k_EResultOK and to ErrorUnknown otherwise.
        /// </summary>
        public void OnSteamFileWriteCompleted(RemoteStorageFileWriteAsyncComplete_t callbackInfo)
        {
            Logger.LogVerboseFormat(LogChannels.Steam, "OnSteamFileWriteCompleted callback. Result = {0}", callbackInfo.m_eResult);
            currentJob.Finished = true;
            if(callbackInfo.m_eResult == EResult.k_EResultOK)
                currentJob.Result = SaveResult.Ok;
            else
            {
                currentJob.Result = SaveResult.ErrorUnknown;
            }
            writeAsyncHandle = SteamAPICall_t.Invalid;
        }
        #endregion Steam read/write async callbacks

        Callback<RemoteStorageFileReadAsyncComplete_t> readFinishedCallback;
        Callback<RemoteStorageFileWriteAsyncComplete_t> writeFinishedCallback;
        SteamAPICall_t readAsyncHandle, writeAsyncHandle;
        #endregion
        
        #region Public convenience funcs

        /// <summary>
        /// These forward to SaveToFile, whose parameter order puts slot before checkForSpaceInSave,
        /// the reverse of these overloads.
        /// </summary>
        public static void Save(string filename, byte[] contents, bool saveToCloud, bool checkForSpaceInSave, int slot)
        {
            Logger.LogVerbose(LogChannels.GameLogic, "Saving file " + filename);
            if(instance != null)
            {
                instance.SaveToFile(filename, contents, saveToCloud, slot, checkForSpaceInSave, false, null);
            }
        }
        
        public static void Save(string filename, byte[] contents, bool saveToCloud, bool checkForSpaceInSave, int slot, bool showDialog)
        {
            Logger.LogVerbose(LogChannels.GameLogic, "Saving file " + filename);
            if(instance != null)
            {
                instance.SaveToFile(filename, contents, saveToCloud, slot, checkForSpaceInSave, showDialog, null);
            }
        }

        public static void Save(string filename, byte[] contents, bool saveToCloud, bool checkForSpaceInSave, int slot, bool showDialog, SaveSystemDelegate saveFinishedCallback)
        {
            Logger.LogVerbose(LogChannels.GameLogic, "Saving file " + filename);
            if(instance != null)
            {
                instance.SaveToFile(filename, contents, saveToCloud, slot, checkForSpaceInSave, showDialog, saveFinishedCallback);
            }
        }

        #endregion

        /// <summary>
        /// Returns the member name for the five listed values; any other SaveResult, such as
        /// ErrorFileDoesNotExist, gives an empty string.
        /// </summary>
        public static string ResultToString(SaveResult result)
        {
            string resultText = "";
            switch (result)
            {
                case SaveResult.Ok:
                    resultText = "Ok";
                    break;

                case SaveResult.ErrorNotEnoughSpace:
                    resultText = "ErrorNotEnoughSpace";
                    break;

                case SaveResult.ErrorInvalidPermission:
                    resultText = "ErrorInvalidPermission";
                    break;

                case SaveResult.ErrorSaveTimeout:
                    resultText = "ErrorSaveTimeout";
                    break;

                case SaveResult.ErrorUnknown:
                    resultText = "ErrorUnknown";
                    break;

                default:
                    break;
            }

            return resultText;
        }
    }
}
