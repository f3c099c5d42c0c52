using PelleVik.PlagiatSearch.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Threading;

namespace PelleVik.PlagiatSearch.Remote
{
  /// <summary>
  /// The main program's object that a worker polls over IPC: it takes the worker's responses and
  /// hands out the requests queued for it.
  /// </summary>
  public class ExtProcStateUpdater : MarshalByRefObject
  {
    public List<ExtProcRequestState> Update(List<ExtProcResponseState> extProcResponses, int processIndex)
    {
      return RemoteExtProc.Update(extProcResponses, processIndex);
    }

    public override object InitializeLifetimeService()
    {
      return null;
    }
  }

  /// <summary>
  /// Both sides of the link with the worker processes. The worker connects with ConnectToServer;
  /// the main program starts worker N with Start, passes requests with DoRequest and ends it
  /// with Stop.
  /// </summary>
  public static class RemoteExtProc
  {
    public const string ExtProcExeName = "PlagiatSearchExtProc.exe";
    private const string ObjectUri = "ExtProcStateUpdater";

    private class Worker
    {
      public IpcServerChannel Channel;
      public Process Process;
      public List<ExtProcRequestState> Requests = new List<ExtProcRequestState>();
      public List<ExtProcResponseState> Responses = new List<ExtProcResponseState>();
    }

    private static readonly object _Sync = new object();
    private static readonly Dictionary<int, Worker> _Workers = new Dictionary<int, Worker>();
    private static ExtProcStateUpdater _Updater;
    private static IpcClientChannel _ClientChannel;

    #region Worker side

    public static ExtProcStateUpdater ConnectToServer(int processIndex, string channelName)
    {
      lock (_Sync)
      {
        if (_ClientChannel == null)
        {
          _ClientChannel = new IpcClientChannel();
          ChannelServices.RegisterChannel(_ClientChannel, false);
        }
      }

      return (ExtProcStateUpdater)Activator.GetObject(typeof(ExtProcStateUpdater), "ipc://" + channelName + "/" + ObjectUri);
    }

    public static void DisconnectFromServer(int processIndex)
    {
      lock (_Sync)
      {
        if (_ClientChannel != null)
        {
          ChannelServices.UnregisterChannel(_ClientChannel);
          _ClientChannel = null;
        }
      }
    }

    #endregion

    #region Main program side

    /// <summary>
    /// Registers the channel ".N.unique" and starts worker N from the program folder, unless it
    /// is already running.
    /// </summary>
    public static void Start(int processIndex)
    {
      lock (_Sync)
      {
        Worker worker;
        if (_Workers.TryGetValue(processIndex, out worker) && !worker.Process.HasExited)
        {
          return;
        }

        if (worker != null)
        {
          ChannelServices.UnregisterChannel(worker.Channel);
        }

        if (_Updater == null)
        {
          _Updater = new ExtProcStateUpdater();
          RemotingServices.Marshal(_Updater, ObjectUri);
        }

        string channelName = "." + processIndex + "." + Guid.NewGuid().ToString("N");
        BinaryServerFormatterSinkProvider provider = new BinaryServerFormatterSinkProvider();
        provider.TypeFilterLevel = TypeFilterLevel.Full;
        worker = new Worker();
        worker.Channel = new IpcServerChannel(channelName, channelName, provider);
        ChannelServices.RegisterChannel(worker.Channel, false);

        string exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ExtProcExeName);
        ProcessStartInfo psi = new ProcessStartInfo(exePath, "channel=" + channelName);
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        try
        {
          worker.Process = Process.Start(psi);
        }
        catch
        {
          ChannelServices.UnregisterChannel(worker.Channel);
          throw;
        }

        _Workers[processIndex] = worker;
      }
    }

    /// <summary>
    /// Queues the request for worker N (starting it if needed) and waits for its response. On
    /// timeout, or when the worker ends first, the response carries the error.
    /// </summary>
    public static ExtProcResponseState DoRequest(int processIndex, ExtProcRequestState req, int timeout)
    {
      Start(processIndex);
      Worker worker;
      lock (_Sync)
      {
        worker = _Workers[processIndex];
        worker.Requests.Add(req);
      }

      Stopwatch sw = Stopwatch.StartNew();
      while (true)
      {
        lock (_Sync)
        {
          ExtProcResponseState resp = worker.Responses.Find(r => r.RequestId == req.Id);
          if (resp != null)
          {
            worker.Responses.Remove(resp);
            return resp;
          }
        }

        if (worker.Process.HasExited)
        {
          return new ExtProcResponseState("", DateTime.Now, new Exception("The worker process has ended"), req.TabNum, req.Id);
        }

        if (sw.ElapsedMilliseconds > timeout)
        {
          return new ExtProcResponseState("", DateTime.Now, new TimeoutException("The request timed out"), req.TabNum, req.Id);
        }

        Thread.Sleep(50);
      }
    }

    /// <summary>
    /// Asks worker N to exit, waits a little for it and then ends it.
    /// </summary>
    public static void Stop(int processIndex)
    {
      Worker worker;
      lock (_Sync)
      {
        if (!_Workers.TryGetValue(processIndex, out worker))
        {
          return;
        }

        worker.Requests.Add(new ExtProcRequestState(ExtProcAction.Exit, DateTime.Now));
      }

      if (!worker.Process.WaitForExit(5000))
      {
        worker.Process.Kill();
      }

      lock (_Sync)
      {
        ChannelServices.UnregisterChannel(worker.Channel);
        _Workers.Remove(processIndex);
      }
    }

    internal static List<ExtProcRequestState> Update(List<ExtProcResponseState> extProcResponses, int processIndex)
    {
      lock (_Sync)
      {
        Worker worker;
        if (!_Workers.TryGetValue(processIndex, out worker))
        {
          return new List<ExtProcRequestState>();
        }

        worker.Responses.AddRange(extProcResponses);
        List<ExtProcRequestState> requests = new List<ExtProcRequestState>(worker.Requests);
        worker.Requests.Clear();
        return requests;
      }
    }

    #endregion
  }
}
