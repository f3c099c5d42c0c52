/*
 * Runs as a worker process that polls a server over a remote channel for document-parsing and
 * image-analysis requests, runs each request on its own thread, and sends the results back on a
 * later poll. Main reads the channel argument and starts a helper thread that makes the actual
 * server update call, so the main loop can stop waiting after 3000 ms. The main loop then runs
 * every 50 ms, trading the queued responses for new requests. Each request registers itself as the
 * only current request of its tab slot, and a response is dropped if a newer request has replaced
 * it. An Exit or StopModule request, or any exception in Main, disconnects and ends the process.
 */
using PelleVik.PlagiatSearch.Core;
using PelleVik.PlagiatSearch.Remote;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;

namespace PlagiatSearchExtProc
{
    class Program
    {
        /// <summary>
        /// For testing. Can also use the executable directly by passing in arguments.
        /// </summary>
        static bool UseStandalone = false;
        /// <summary>
        /// Only read when UseStandalone is true; it is handed out on the first poll and then set to
        /// null, so it runs just once.
        /// </summary>
        static ExtProcRequestState TestExtProcRequestState = new ExtProcRequestState(null, null, "", DateTime.Now);

        static string _CurChannelName = "";
        /// <summary>
        /// Parsed from the channel name; stays 0 when the name has no number between leading dots.
        /// </summary>
        static int _ProcessIndex = 0;
        static object _SyncEP = new object();
        /// <summary>
        /// Keyed by tab number; this dictionary and _ExtProcResponses are only touched while
        /// holding _SyncEP.
        /// </summary>
        static Dictionary<int, ExtProcSlot> _ExtProcSlots = new Dictionary<int, ExtProcSlot>();
        static List<ExtProcResponseState> _ExtProcResponses = new List<ExtProcResponseState>();
        static Job _Job;
        /// <summary>
        /// Volatile because the main loop, the update thread and the action threads all read it.
        /// </summary>
        static volatile bool _Exit;

        static Program()
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            _Job = new Job();
            _Job.AddProcess(Process.GetCurrentProcess().Handle);

            _LockTempEP = new object();
            _TempExtProcStateUpdater = null;
            _TempExtProcResponses = null;
            _TempExtProcRequests = null;
            _TempExtProcReqIsReady = false;

            // Created here but started in Main, which must happen before the first _ExtProcUpdate
            // call, since that call only waits for this thread to fill in the result.
            _UpdateThread = new Thread(_ExtProcUpdateInThread);

            _Exit = false;
        }

        static void Main(string[] args)
        {
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i].StartsWith("channel="))
                    {
                        // Takes the text between the first and second '='; for example
                        // "channel=.3.abc" gives ".3.abc", and the regex then yields process index
                        // 3.
                        _CurChannelName = args[i].Split('=')[1];
                        int.TryParse(Regex.Match(_CurChannelName, @"^\.(\d+)\.").Groups[1].Value, out _ProcessIndex);
                    }
                }

                // Must run before the polling loop, because _ExtProcUpdate cannot finish without
                // it.
                _UpdateThread.Start();

                // Connect to server as client to get a state updating service on server.
                ExtProcStateUpdater extProcStateUpdater = RemoteExtProc.ConnectToServer(_ProcessIndex, _CurChannelName);

                while (!_Exit)
                {
                    // Get current responses.
                    List<ExtProcResponseState> extProcResponses;
                    lock (_SyncEP)
                    {
                        // Snapshot and clear under the lock, so responses that action threads add
                        // during the server call are kept for the next poll.
                        extProcResponses = new List<ExtProcResponseState>(_ExtProcResponses);
                        _ExtProcResponses.Clear();
                    }

                    // Update server with responses and get new requests.
                    List<ExtProcRequestState> extProcRequests;
                    if (UseStandalone && TestExtProcRequestState != null)
                    {
                        extProcRequests = new List<ExtProcRequestState>();
                        extProcRequests.Add(TestExtProcRequestState);
                        TestExtProcRequestState = null;
                    }
                    else
                    {
                        extProcRequests = _ExtProcUpdate(extProcStateUpdater, extProcResponses);
                    }

                    // Process new requests.
                    foreach (ExtProcRequestState changedState in extProcRequests)
                    {
                        // Leaving the foreach means any later requests in the same batch are never
                        // started.
                        if (changedState.ExtProcAction == ExtProcAction.Exit || changedState.ExtProcAction == ExtProcAction.StopModule)
                        {
                            _Exit = true;
                            break;
                        }

                        (new Thread(_DoAction)).Start(changedState);
                    }

                    if (!_Exit)
                    {
                        Thread.Sleep(50);
                    }
                }

                Utility.AppendMessageToLogFile(Utility.GetLogDirectory() + "ext_proc_client.log", "Finish server polling...");

                // Environment.Exit ends the process even while action threads are still running.
                RemoteExtProc.DisconnectFromServer(_ProcessIndex);
                Environment.Exit(0);
            }
            catch (Exception err)
            {
                _Exit = true;
                Utility.AppendExceptionToLogFile(Utility.GetLogDirectory() + "ext_proc_client.log", err);

                RemoteExtProc.DisconnectFromServer(_ProcessIndex);
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Hands the updater and responses to the update thread through the _Temp fields, then
        /// checks the ready flag every 50 ms. After 3000 ms it aborts the update thread and throws,
        /// and Main's catch turns that into exit code 1.
        /// </summary>
        static List<ExtProcRequestState> _ExtProcUpdate(ExtProcStateUpdater extProcStateUpdater, List<ExtProcResponseState> extProcResponses)
        {
            // Send this update request to thread.
            lock (_LockTempEP)
            {
                _TempExtProcStateUpdater = extProcStateUpdater;
                _TempExtProcResponses = extProcResponses;
                // Clearing the previous result and ready flag under the lock keeps an old answer
                // from being mistaken for this round's.
                _TempExtProcRequests = null;
                _TempExtProcReqIsReady = false;
            }

            // Wait for response to be filled in.
            Stopwatch sw = Stopwatch.StartNew();
            while (!_TempExtProcReqIsReady)
            {
                Thread.Sleep(50);

                if (sw.ElapsedMilliseconds > 3000)
                {
                    Utility.AppendMessageToLogFile(Utility.GetLogDirectory() + "ext_proc_client.log", "Aborting extProcStateUpdate...");
                    _UpdateThread.Abort();

                    throw new Exception(string.Format("Exceeded timeout for extProcStateUpdate: {0}ms", 3000));
                }
            }

            // Taking the list and resetting the flag readies the shared fields for the next round.
            List<ExtProcRequestState> extProcRequests = _TempExtProcRequests;
            _TempExtProcRequests = null;
            _TempExtProcReqIsReady = false;
            return extProcRequests;
        }
        #region Server 'extProcStateUpdate' Process
        static object _LockTempEP;
        static volatile ExtProcStateUpdater _TempExtProcStateUpdater;
        static volatile List<ExtProcResponseState> _TempExtProcResponses;
        static volatile List<ExtProcRequestState> _TempExtProcRequests;
        static volatile bool _TempExtProcReqIsReady;
        static Thread _UpdateThread;

        /// <summary>
        /// Picks up pending work under the lock, where a non-null updater means a round is waiting.
        /// It makes the server call, then clears the inputs so the same round is not sent twice. It
        /// ends when _Exit is set. An exception is logged and ends the thread, after which the next
        /// _ExtProcUpdate call times out.
        /// </summary>
        static void _ExtProcUpdateInThread()
        {
            try
            {
                while (true)
                {
                    if (_Exit)
                    {
                        break;
                    }

                    ExtProcStateUpdater extProcStateUpdater = null;
                    List<ExtProcResponseState> extProcResponses = null;

                    lock (_LockTempEP)
                    {
                        extProcStateUpdater = _TempExtProcStateUpdater;
                        extProcResponses = _TempExtProcResponses;
                    }

                    if (extProcStateUpdater != null)
                    {
                        // The remote call runs outside the lock; the result is stored before the
                        // ready flag is set, so the waiting thread sees the filled list once the
                        // flag is true.
                        _TempExtProcRequests = extProcStateUpdater.Update(extProcResponses, _ProcessIndex);

                        lock (_LockTempEP)
                        {
                            _TempExtProcStateUpdater = null;
                            _TempExtProcResponses = null;

                            _TempExtProcReqIsReady = true;
                        }
                    }

                    Thread.Sleep(50);
                }
            }
            catch (Exception err)
            {
                Utility.AppendExceptionToLogFile(Utility.GetLogDirectory() + "ext_proc_client.log", err);
            }
        }
        #endregion

        /// <summary>
        /// Runs one request on its own thread. It first makes the request the sole current request
        /// of its tab slot, then carries out the action and queues a response through the overload
        /// that fits the action.
        /// </summary>
        static void _DoAction(object p)
        {
            ExtProcRequestState req = (ExtProcRequestState)p;

            try
            {
                lock (_SyncEP)
                {
                    // A tab's slot is created on its first request and then kept.
                    if (!_ExtProcSlots.ContainsKey(req.TabNum))
                    {
                        _ExtProcSlots[req.TabNum] = new ExtProcSlot();
                    }

                    // The slot only ever holds the newest request, so _IsRequestAbortedTU treats
                    // any earlier request from the same tab as aborted.
                    _ExtProcSlots[req.TabNum].Requests.Clear();
                    _ExtProcSlots[req.TabNum].Requests.Add(req);

                    // An older thread still working for this tab is aborted; any response it might
                    // still produce would be dropped because its request is no longer in the slot.
                    if (_ExtProcSlots[req.TabNum].CurThread != null && _ExtProcSlots[req.TabNum].CurThread.IsAlive)
                    {
                        Utility.AppendMessageToLogFile(Utility.GetLogDirectory() + "ext_proc_client.log", string.Format("Aborting thread (slot: {0})...", req.TabNum));
                        _ExtProcSlots[req.TabNum].CurThread.Abort();
                    }

                    // Recorded so that the next request for this tab can abort this thread.
                    _ExtProcSlots[req.TabNum].CurThread = Thread.CurrentThread;
                }

                if (req.ExtProcAction == ExtProcAction.AsyncFileParse)
                {
                    string fileText = "";

                    if (req.FileType == FileType.Doc)
                    {
                        fileText = DOCReader.ConvertToUTF8(req.FileData, false);
                    }
                    else if (req.FileType == FileType.Docx)
                    {
                        fileText = DOCXReader.ConvertToUTF8(req.FileData, false);
                    }
                    else if (req.FileType == FileType.Pdf)
                    {
                        fileText = PDFReader.ConvertToUTF8(req.FileData);
                    }
                    else if (req.FileType == FileType.Odt)
                    {
                        fileText = ODTReader.ConvertToUTF8(req.FileData);
                    }
                    else if (req.FileType == FileType.Rtf)
                    {
                        fileText = RTFReader.ConvertToUTF8(req.FileData);
                    }
                    else
                    {
                        // Goes to the catch below, which reports the error with empty text.
                        throw new NotSupportedException("Unsupported file type!");
                    }
                    
                    _AddExtProcResponse(fileText, DateTime.Now, null, req);
                }
                else if (req.ExtProcAction == ExtProcAction.AsyncCompareSurfMatches)
                {
                    int numSurfMatches;
                    bool isMatch;

                    using (Bitmap img1 = ConvertEx.BytesToBitmap(req.Img1))
                    {
                        using (Bitmap img2 = ConvertEx.BytesToBitmap(req.Img2))
                        {
                            // Returns the match decision and gives the number of SURF matches
                            // through the out parameter.
                            isMatch = ImageSurfDiff.Compare(img1, img2, req.Img2Url, out numSurfMatches);
                        }
                    }

                    _AddExtProcResponse(numSurfMatches, isMatch, DateTime.Now, null, req);
                }
                else if (req.ExtProcAction == ExtProcAction.AsyncImgFinderPreprocess)
                {
                    ImageFinderFormat imgFormat;
                    int imgWidth;
                    int imgHeight;

                    // The image is loaded from disk only to read its format and size; the using
                    // block releases it afterwards.
                    using (Image img = Image.FromFile(req.ImgPath))
                    {
                        string ext = "";

                        imgFormat = Utility.ImageFormatToImageFinderFormat(img.RawFormat, out ext);

                        imgWidth = img.Width;
                        imgHeight = img.Height;
                    }

                    using (Image img = Image.FromStream(new MemoryStream(File.ReadAllBytes(req.ImgPath))))
                    {
                        int w = img.Width;
                        int h = img.Height;

                        ImageFormat format = img.RawFormat;
                    }
                    _AddExtProcResponse(imgFormat, imgWidth, imgHeight, DateTime.Now, null, req);
                }
                else
                {
                    throw new NotSupportedException("Unsupported action!");
                }
            }
            catch(Exception err)
            {
                // Any failure, including an unsupported action, is reported through the
                // text-shaped response with empty text and the exception attached, even for image
                // actions.
                _AddExtProcResponse("", DateTime.Now, err, req);
            }
        }

        /// <summary>
        /// Each overload takes _SyncEP, drops the result if its request has been replaced, and
        /// otherwise queues a response carrying the tab number and request id for Main to send on
        /// the next poll.
        /// </summary>
        static void _AddExtProcResponse(string fileText, DateTime finishTime, Exception error, ExtProcRequestState req)
        {
            lock (_SyncEP)
            {
                if (_IsRequestAbortedTU(req))
                {
                    return;
                }
                _ExtProcResponses.Add(new ExtProcResponseState(fileText, finishTime, error, req.TabNum, req.Id));
            }
        }

        static void _AddExtProcResponse(int numSurfMatches, bool isMatch, DateTime finishTime, Exception error, ExtProcRequestState req)
        {
            lock (_SyncEP)
            {
                if (_IsRequestAbortedTU(req))
                {
                    return;
                }
                _ExtProcResponses.Add(new ExtProcResponseState(numSurfMatches, isMatch, finishTime, error, req.TabNum, req.Id));
            }
        }

        static void _AddExtProcResponse(ImageFinderFormat imgFormat, int imgWidth, int imgHeight, DateTime finishTime, Exception error, ExtProcRequestState req)
        {
            lock (_SyncEP)
            {
                if (_IsRequestAbortedTU(req))
                {
                    return;
                }
                _ExtProcResponses.Add(new ExtProcResponseState(imgFormat, imgWidth, imgHeight, finishTime, error, req.TabNum, req.Id));
            }
        }

        /// <summary>
        /// Caller must hold _SyncEP. The slot always exists because _DoAction creates it before any
        /// response is added. The check compares by reference: if tab 2 gets request A and then B,
        /// the slot holds only B, so A's result is dropped.
        /// </summary>
        static bool _IsRequestAbortedTU(ExtProcRequestState req)
        {
            bool isAborted = true;

            foreach (ExtProcRequestState reqCur in _ExtProcSlots[req.TabNum].Requests)
            {
                if (reqCur == req)
                {
                    isAborted = false;
                }
            }

            return isAborted;
        }

        #region Utility Process
        /// <summary>
        /// State for one tab: its current request, at most one after _DoAction, and the thread that
        /// is handling it.
        /// </summary>
        internal class ExtProcSlot
        {
            public List<ExtProcRequestState> Requests;
            public Thread CurThread;

            public ExtProcSlot()
            {
                Requests = new List<ExtProcRequestState>();
                CurThread = null;
            }
        }

        /// <summary>
        /// Writes to a separate log file; a thrown object that is not an Exception is wrapped in
        /// NotSupportedException so that it can still be logged.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = args.ExceptionObject as Exception ?? new NotSupportedException("Unhandled exception doesn't derive from System.Exception");
            Utility.AppendExceptionToLogFile(Utility.GetLogDirectory() + "ext_proc_unhandled_err.txt", e);
        }
        #endregion
    }
}
