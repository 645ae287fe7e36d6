// Stand-in for the Steamworks.NET wrapper and the Steam client: an in-process fake, no Steam here. This file: SteamRemoteStorage (the "cloud" is a local folder).
using System;
using System.IO;

namespace Steamworks
{
    /// <summary>
    /// Cloud files are plain files in one folder: env STEAM_CLOUD_DIR, or "steam_cloud" under the
    /// current directory (made on first write). A file name is a bare name: one with a directory
    /// part, or "." / "..", is refused.
    /// </summary>
    public static class SteamRemoteStorage
    {
        public static bool IsCloudEnabledForApp()
        {
            return SteamWorld.Initialized;
        }

        public static bool IsCloudEnabledForAccount()
        {
            return SteamWorld.Initialized;
        }

        /// <summary>Writes the first cubData bytes of pvData as the whole file.</summary>
        public static bool FileWrite(string pchFile, byte[] pvData, int cubData)
        {
            if (!SteamWorld.Initialized || pvData == null || cubData < 0 || cubData > pvData.Length)
                return false;
            string path = PathOf(pchFile);
            if (path == null)
                return false;
            return WriteFile(path, pvData, cubData);
        }

        /// <summary>Reads up to cubDataToRead bytes (and at most pvData's length) into pvData; the count read, 0 if the file is missing.</summary>
        public static int FileRead(string pchFile, byte[] pvData, int cubDataToRead)
        {
            if (!SteamWorld.Initialized || pvData == null || cubDataToRead <= 0)
                return 0;
            string path = PathOf(pchFile);
            if (path == null)
                return 0;
            byte[] bytes = ReadFile(path, 0, (uint)Math.Min(cubDataToRead, pvData.Length));
            if (bytes == null)
                return 0;
            Array.Copy(bytes, pvData, bytes.Length);
            return bytes.Length;
        }

        public static bool FileExists(string pchFile)
        {
            if (!SteamWorld.Initialized)
                return false;
            string path = PathOf(pchFile);
            return path != null && File.Exists(path);
        }

        /// <summary>Size in bytes; 0 if missing.</summary>
        public static int GetFileSize(string pchFile)
        {
            if (!SteamWorld.Initialized)
                return 0;
            string path = PathOf(pchFile);
            try
            {
                if (path == null || !File.Exists(path))
                    return 0;
                return (int)Math.Min(new FileInfo(path).Length, int.MaxValue);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return 0;
            }
        }

        /// <summary>True if the file existed and is gone.</summary>
        public static bool FileDelete(string pchFile)
        {
            if (!SteamWorld.Initialized)
                return false;
            string path = PathOf(pchFile);
            try
            {
                if (path == null || !File.Exists(path))
                    return false;
                File.Delete(path);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads up to cubToRead bytes from nOffset at the next RunCallbacks:
        /// RemoteStorageFileReadAsyncComplete_t (k_EResultOK and the count, or
        /// k_EResultFileNotFound / k_EResultInvalidParam) goes to the call result and the
        /// listeners; FileReadAsyncComplete then hands over the bytes.
        /// </summary>
        public static SteamAPICall_t FileReadAsync(string pchFile, uint nOffset, uint cubToRead)
        {
            if (!SteamWorld.Initialized)
                return SteamAPICall_t.Invalid;
            string path = PathOf(pchFile);
            SteamAPICall_t handle = SteamAPICall_t.Invalid;
            handle = CallbackQueue.Call<RemoteStorageFileReadAsyncComplete_t>(() =>
            {
                RemoteStorageFileReadAsyncComplete_t result = new RemoteStorageFileReadAsyncComplete_t();
                result.m_hFileReadAsync = handle;
                result.m_nOffset = nOffset;
                if (path == null)
                {
                    result.m_eResult = EResult.k_EResultInvalidParam;
                    return result;
                }
                byte[] bytes = ReadFile(path, nOffset, cubToRead);
                if (bytes == null)
                {
                    result.m_eResult = File.Exists(path) ? EResult.k_EResultFail : EResult.k_EResultFileNotFound;
                    return result;
                }
                lock (SteamWorld.Gate)
                {
                    SteamWorld.AsyncReads[handle.m_SteamAPICall] = bytes;
                }
                result.m_eResult = EResult.k_EResultOK;
                result.m_cubRead = (uint)bytes.Length;
                return result;
            });
            return handle;
        }

        /// <summary>
        /// Copies the bytes of a finished FileReadAsync into pvBuffer (which must hold cubToRead
        /// bytes, cubToRead being at most what was read) and forgets them.
        /// </summary>
        public static bool FileReadAsyncComplete(SteamAPICall_t hReadCall, byte[] pvBuffer, uint cubToRead)
        {
            if (!SteamWorld.Initialized || pvBuffer == null || cubToRead > (uint)pvBuffer.Length)
                return false;
            lock (SteamWorld.Gate)
            {
                byte[] bytes;
                if (!SteamWorld.AsyncReads.TryGetValue(hReadCall.m_SteamAPICall, out bytes) || cubToRead > (uint)bytes.Length)
                    return false;
                SteamWorld.AsyncReads.Remove(hReadCall.m_SteamAPICall);
                Array.Copy(bytes, pvBuffer, (int)cubToRead);
                return true;
            }
        }

        /// <summary>
        /// Writes the file at the next RunCallbacks (the bytes are copied now);
        /// RemoteStorageFileWriteAsyncComplete_t says k_EResultOK or k_EResultFail.
        /// </summary>
        public static SteamAPICall_t FileWriteAsync(string pchFile, byte[] pvData, uint cubData)
        {
            if (!SteamWorld.Initialized || pvData == null || cubData > (uint)pvData.Length)
                return SteamAPICall_t.Invalid;
            string path = PathOf(pchFile);
            byte[] copy = new byte[cubData];
            Array.Copy(pvData, copy, (int)cubData);
            return CallbackQueue.Call<RemoteStorageFileWriteAsyncComplete_t>(() =>
            {
                RemoteStorageFileWriteAsyncComplete_t result = new RemoteStorageFileWriteAsyncComplete_t();
                if (path == null)
                    result.m_eResult = EResult.k_EResultInvalidParam;
                else
                    result.m_eResult = WriteFile(path, copy, copy.Length) ? EResult.k_EResultOK : EResult.k_EResultFail;
                return result;
            });
        }

        /// <summary>The file's full path, or null if the name is not a bare file name.</summary>
        private static string PathOf(string name)
        {
            if (string.IsNullOrEmpty(name) || name == "." || name == ".."
                || name.IndexOfAny(new[] { '/', '\\' }) >= 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return null;
            return Path.Combine(SteamWorld.CloudDir, name);
        }

        private static bool WriteFile(string path, byte[] data, int count)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    stream.Write(data, 0, count);
                }
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>Up to count bytes from offset (fewer at the end of the file); null if it cannot be read.</summary>
        private static byte[] ReadFile(string path, uint offset, uint count)
        {
            try
            {
                if (!File.Exists(path))
                    return null;
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    long available = Math.Max(0L, stream.Length - offset);
                    int length = (int)Math.Min(Math.Min(available, count), int.MaxValue);
                    byte[] bytes = new byte[length];
                    stream.Seek(offset, SeekOrigin.Begin);
                    int done = 0;
                    while (done < length)
                    {
                        int n = stream.Read(bytes, done, length - done);
                        if (n <= 0)
                            break;
                        done += n;
                    }
                    if (done < length)
                        Array.Resize(ref bytes, done);
                    return bytes;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
