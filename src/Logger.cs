using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Sends each message to the Unity console and, when the log file opened, also to a text file with
/// each line prefixed by the time elapsed since startup. Each level has plain and format variants,
/// with and without a channel index. A message is dropped when MinimumLogLevel is greater than its
/// level. Channel indices come from RegisterLogChannel and become a "[name] " prefix. File writes
/// are buffered and flushed at most every MaxTimeBetweenFlushes seconds, except for plain LogError,
/// which flushes at once. ShutDown closes the file; after that, output goes to the console only.
/// </summary>
public static class Logger
{
    public const int DefaultLogChannel = -1;
    public const double MaxTimeBetweenFlushes = 5.0;

    /// <summary>
    /// Compared against the integer value of each LogLevel. A message is dropped when this number
    /// is greater than its level.
    /// </summary>
    public static int MinimumLogLevel = (int)LogLevel.Info;

    private static StreamWriter logStream = null;
    private static DateTime lastFlushTime;

    /// <summary>
    /// Set once in the static constructor, which runs before any logging. Every file line starts
    /// with DateTime.Now minus this value.
    /// </summary>
    private static DateTime startTime;

    private static List<string> channels = new List<string>();

    static Logger()
    {
        startTime = DateTime.Now;
        CreateLogFile();
    }

    /// <summary>
    /// Dispose flushes and closes the writer. Nulling the field makes every later log call skip the
    /// file, and it lets CreateLogFile open a new one.
    /// </summary>
    public static void ShutDown()
    {
        if (logStream != null)
        {
            logStream.Dispose();
        }
        logStream = null;
    }

    // log level functions
    public static void Log(LogLevel level, int channel, string message)
    {
        // A level outside these four cases logs nothing.
        switch (level)
        {
            case LogLevel.Verbose:
                LogVerbose(channel, message);
                break;
            case LogLevel.Info:
                Log(channel, message);
                break;
            case LogLevel.Warning:
                LogWarning(channel, message);
                break;
            case LogLevel.Error:
                LogError(channel, message);
                break;
        }
    }

    // verbose logging
    public static void LogVerbose(string message)
    {
        LogVerbose(DefaultLogChannel, message);
    }

    public static void LogVerboseFormat(string message, params object[] args)
    {
        LogVerboseFormat(DefaultLogChannel, message, args);
    }

    public static void LogVerboseFormat(int channel, string message, params object[] args)
    {
        if (MinimumLogLevel > (int)LogLevel.Verbose)
            return;

        string actualMessage = ChannelName(channel) + message;

        Debug.LogFormat(actualMessage, args);

        if (logStream != null)
        {
            // The format arguments are applied to the whole line, including the timestamp and
            // channel prefix, not just to the message.
            actualMessage = String.Format((DateTime.Now - startTime).ToString() + " - " + actualMessage, args);
            logStream.WriteLine(actualMessage);

            FlushIfNecessary();
        }
    }

    public static void LogVerbose(int channel, string message)
    {
        if (MinimumLogLevel > (int)LogLevel.Verbose)
            return;

        // The plain verbose variant tags its line with "(V) ". The file copy then gets the
        // timestamp in front of that.
        string actualMessage = ChannelName(channel) + "(V) " + message;
        Debug.Log(actualMessage);

        if (logStream != null)
        {
            actualMessage = (DateTime.Now - startTime).ToString() + " - " + actualMessage;
            logStream.WriteLine(actualMessage);

            FlushIfNecessary();
        }
    }

    // info logging
    public static void Log(string message)
    {
        Log(DefaultLogChannel, message);
    }

    public static void Log(int channel, string message)
    {
        if (MinimumLogLevel > (int)LogLevel.Info)
            return;

        string actualMessage = ChannelName(channel) + message;
        Debug.Log(actualMessage);

        if (logStream != null)
        {
            actualMessage = (DateTime.Now - startTime).ToString() + " - " + actualMessage;
            logStream.WriteLine(actualMessage);

            FlushIfNecessary();
        }
    }

    public static void LogFormat(string message, params object[] args)
    {
        LogFormat(DefaultLogChannel, message, args);
    }

    public static void LogFormat(int channel, string message, params object[] args)
    {
        if (MinimumLogLevel > (int)LogLevel.Info)
            return;

        string actualMessage = ChannelName(channel) + message;

        Debug.LogFormat(actualMessage, args);

        if (logStream != null)
        {
            actualMessage = String.Format((DateTime.Now - startTime).ToString() + " - " + actualMessage, args);
            logStream.WriteLine(actualMessage);

            FlushIfNecessary();
        }
    }

    // warning logging
    public static void LogWarning(string message)
    {
        LogWarning(DefaultLogChannel, message);
    }

    public static void LogWarning(int channel, string message)
    {
        if (MinimumLogLevel > (int)LogLevel.Warning)
            return;

        string channelName = ChannelName(channel);
        Debug.LogWarning(channelName + message);

        if (logStream != null)
        {
            TimeSpan timeSinceStart = DateTime.Now - startTime;
            // The "(Warning) " tag goes into the file line only. The console copy uses Unity's
            // warning call instead.
            string actualMessage = timeSinceStart.ToString() + " - " + channelName + "(Warning) " + message;
            logStream.WriteLine(actualMessage);

            FlushIfNecessary();
        }
    }

    public static void LogWarningFormat(string message, params object[] args)
    {
        LogWarningFormat(DefaultLogChannel, message, args);
    }

    public static void LogWarningFormat(int channel, string message, params object[] args)
    {
        if (MinimumLogLevel > (int)LogLevel.Warning)
            return;

        string actualMessage = ChannelName(channel) + message;

        Debug.LogWarningFormat(actualMessage, args);

        if (logStream != null)
        {
            actualMessage = String.Format((DateTime.Now - startTime).ToString() + " - " + actualMessage, args);
            logStream.WriteLine(actualMessage);

            FlushIfNecessary();
        }
    }

    // error logging
    public static void LogError(string message)
    {
        LogError(DefaultLogChannel, message);
    }

    public static void LogError(int channel, string message)
    {
        if (MinimumLogLevel > (int)LogLevel.Error)
            return;

        string channelName = ChannelName(channel);

        // Error lines go to the file before the console and force a flush, so the line is on disk
        // even if the program stops right after.
        if (logStream != null)
        {
            TimeSpan timeSinceStart = DateTime.Now - startTime;
            string actualMessage = timeSinceStart.ToString() + " - " + channelName + "(Error) " + message;
            logStream.WriteLine(actualMessage);

            FlushIfNecessary(true);
        }

        Debug.LogError(channelName + message);
    }

    public static void LogErrorFormat(string message, params object[] args)
    {
        LogErrorFormat(DefaultLogChannel, message, args);
    }

    public static void LogErrorFormat(int channel, string message, params object[] args)
    {
        if (MinimumLogLevel > (int)LogLevel.Error)
            return;

        string actualMessage = ChannelName(channel) + message;

        Debug.LogErrorFormat(actualMessage, args);

        if (logStream != null)
        {
            actualMessage = String.Format((DateTime.Now - startTime).ToString() + " - " + actualMessage, args);
            logStream.WriteLine(actualMessage);

            FlushIfNecessary();
        }
    }

    private static void FlushIfNecessary()
    {
        FlushIfNecessary(false);
    }

    /// <summary>
    /// Only called when logStream is non-null. For example, with the last flush at 0 s, a line at 3
    /// s stays buffered and a line at 6 s flushes both, because 6 - 0 &gt;= 5.
    /// </summary>
    private static void FlushIfNecessary(bool forceFlush)
    {
        DateTime curTime = DateTime.Now;

        if ((curTime - lastFlushTime).TotalSeconds >= MaxTimeBetweenFlushes || forceFlush)
        {
            logStream.Flush();
            lastFlushTime = curTime;
        }
    }

    /// <summary>
    /// Searches linearly by exact name. A duplicate name returns the existing index rather than
    /// adding a second entry. Indices start at 0 and follow registration order.
    /// </summary>
    public static int RegisterLogChannel(string name)
    {
        for (int i = 0; i < channels.Count; i++)
        {
            if (channels[i] == name)
            {
                return i;
            }
        }

        int index = channels.Count;
        channels.Add(name);

        return index;
    }

    /// <summary>
    /// Any index outside the list, including DefaultLogChannel (-1), gives an empty prefix. For
    /// example, an index registered as "AI" gives "[AI] ".
    /// </summary>
    private static string ChannelName(int index)
    {
        if (index >= 0 && index < channels.Count)
        {
            return "[" + channels[index] + "] ";
        }
        else
        {
            return "";
        }
    }

    /// <summary>
    /// Returns at once if a file is already open. The file is logs.txt in a GameName folder under
    /// the local application data folder, and the folder is created if missing. Opening with a
    /// StreamWriter path replaces any earlier contents.
    /// </summary>
    public static void CreateLogFile()
    {
        if (logStream != null)
        {
            return;
        }

        try
        {
            string logFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), GameConstants.GameName);
            if (!Directory.Exists(logFilePath))
            {
                Directory.CreateDirectory(logFilePath);
            }

            logStream = new StreamWriter(Path.Combine(logFilePath, "logs.txt"));
            logStream.WriteLine("Log for game. " + DateTime.Now.ToString());

            // Starts the flush timer here, so the first FlushIfNecessary measures from the moment
            // the file opened.
            lastFlushTime = DateTime.Now;
        }
        catch (Exception e)
        {
            // On any failure the writer is closed and nulled, and logging carries on to the
            // console only.
            if (logStream != null)
            {
                logStream.Close();
            }
            logStream = null;
            Debug.LogWarning("Error opening logs file! " + e.ToString());
        }
    }
}
