/*
 * Shows the tail of the client log or of a server log in an in-game panel, available only when
 * advanced function keys are enabled. LogReader follows a file on a background task and hands each
 * line to a thread-safe queue. Update drains that queue into the scrolling text on the main
 * thread. ServerLogListener waits for a server log file to appear, so the toggle can offer it
 * after the client view. Closing the panel stops the reader and discards any queued lines.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Welremex;
using Welremex.Collections.Threadsafe;
using Welremex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class DevConsole : MonoBehaviour
{
    public Canvas ConsoleCanvas;
    public PooledScrollRectText TextParent;
    public string ClientLogPath { get; set; }
    private enum EConsoleMode
    {
        None,
        Client,
        Server
    }

    private EConsoleMode consoleMode;
    private ServerLogListener logListener;
    private LogReader logReader;
    /// <summary>
    /// Written from the reader task and read in Update, so lines cross threads only through this
    /// queue.
    /// </summary>
    private ThreadedQueue<string> logMessages = new ThreadedQueue<string>(16);
    private bool assignedFont;

    private class ServerLogListener
    {
        /// <summary>
        /// Watches file creation only, which is enough to learn the new log's path.
        /// </summary>
        private FileSystemWatcher logWatcher;
        public string LogFileLocation { get; private set; }
        public ServerLogListener ()
        {
            if (!Directory.Exists("gamedata/logs/server/"))
                Directory.CreateDirectory("gamedata/logs/server/");
            logWatcher = new FileSystemWatcher("gamedata/logs/server/", "*.txt");
            logWatcher.NotifyFilter = NotifyFilters.FileName;
            logWatcher.Created += LogWatcher_Created;
            logWatcher.EnableRaisingEvents = true;
        }

        public void Close ()
        {
            logWatcher?.Dispose();
            logWatcher = null;
        }

        /// <summary>
        /// Only the first created .txt file is kept. The watcher is disposed right after it, and
        /// the null check drops events already in flight.
        /// </summary>
        private void LogWatcher_Created(object sender, FileSystemEventArgs args)
        {
            if (logWatcher == null) return;
            LogFileLocation = args.FullPath;
            logWatcher.Dispose();
            logWatcher = null;
        }
    }

    private class LogReader
    {
        private CancellationTokenSource cancelSource;
        public LogReader (string path, int maxBytesReadback, System.Action<string> onReadLog)
        {
            cancelSource = new CancellationTokenSource();
            var token = cancelSource.Token;
            // Waiting on the token's handle lets cancellation cut the 20 ms idle sleep short.
            var tokenWait = token.WaitHandle;
            Task.Run(() =>
            {
                try
                {
                    // ReadWrite sharing lets the log keep being written while it is read.
                    using (var fileReader = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        using (var textReader = new StreamReader(fileReader, System.Text.Encoding.UTF8))
                        {
                            // Larger files show only their last maxBytesReadback bytes, which is
                            // 65536 from OpenClient and OpenServer. The first line read after
                            // seeking is discarded because the seek can land mid-line.
                            if (fileReader.Length > maxBytesReadback)
                            {
                                fileReader.Seek(-maxBytesReadback, SeekOrigin.End);
                                textReader.ReadLine();
                            }

                            string read = null;
                            // At end of file ReadLine returns null, so the loop sleeps and
                            // retries, picking up lines appended later.
                            while (!token.IsCancellationRequested)
                            {
                                read = textReader.ReadLine();
                                if (read != null)
                                    onReadLog(read);
                                else
                                    tokenWait.WaitOne(20);
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    Log.WriteException("Exception reading log " + path + ":", ex);
                }
            }, token);
        }

        public void Close ()
        {
            cancelSource.Cancel();
            cancelSource.Dispose();
            cancelSource = null;
        }
    }

    private void Start()
    {
        consoleMode = EConsoleMode.None;
        assignedFont = false;
        CloseMenu();
    }

    private void Update()
    {
        if (consoleMode != EConsoleMode.None)
        {
            while (logMessages.TryDequeue(out var entry))
            {
                TextParent.Implementation.AppendEntry(entry);
            }
        }
    }

    private void OnDestroy()
    {
        logReader?.Close();
        logListener?.Close();
    }

    public void OnStartListeningForServer ()
    {
        // Replaces any earlier watcher, and the path it found, with a fresh one.
        if (logListener != null) logListener.Close();
        logListener = new ServerLogListener();
    }
    public static void ToggleConsole ()
    {
        if (!SavedVariables.Get.AreAdvancedFunctionKeysEnabled()) return;
        var console = FindObjectOfType<DevConsole>(true);

        // Each call advances a cycle. Closed opens the client log; client moves to the server log
        // if one was found and otherwise closes; server closes.
        switch (console.consoleMode)
        {
            case EConsoleMode.Client:
                console.CloseMenu();
                if (console.logListener != null && console.logListener.LogFileLocation != null)
                    console.OpenServer();
                break;
            case EConsoleMode.None:
                console.CloseMenu();
                console.OpenClient();
                break;
            case EConsoleMode.Server:
                console.CloseMenu();
                break;
        }
    }

    private void CloseMenu ()
    {
        TextParent.Implementation.Clear();
        ConsoleCanvas.gameObject.SetActive(false);
        consoleMode = EConsoleMode.None;
        if (logReader != null)
        {
            logReader.Close();
            logReader = null;
        }
        logMessages.Clear();
    }

    private void OpenClient ()
    {
        CheckSetup();
        // Without a client log path, the panel stays closed.
        if (ClientLogPath == null) return;
        ConsoleCanvas.gameObject.SetActive(true);
        consoleMode = EConsoleMode.Client;
        logReader = new LogReader(ClientLogPath, 1 << 16, OnReceiveLogMessage);
    }

    private void OnReceiveLogMessage(string text)
    {
        logMessages.Enqueue(text);
    }

    private void OpenServer()
    {
        CheckSetup();
        ConsoleCanvas.gameObject.SetActive(true);
        consoleMode = EConsoleMode.Server;
        logReader = new LogReader(logListener.LogFileLocation, 1 << 16, OnReceiveLogMessage);
    }

    private void CheckSetup ()
    {
        // The font is copied to the line prototype once, after the game's font asset exists.
        if (!assignedFont && GameManager.Instance.AverageSansTMP != null)
        {
            TextParent.Prototype.GetComponent<TMP_Text>().font = GameManager.Instance.AverageSansTMP;
            assignedFont = true;
        }
    }
}
