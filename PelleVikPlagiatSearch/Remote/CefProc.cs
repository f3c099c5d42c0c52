/*
 * Sends requests to per-tab slots held in CefProcState and waits for the matching response by
 * polling. Every request goes through _DoRequest, which first retries until the tab's slot accepts
 * it and then polls every CEF_PROC_STATE_POLL_TIME ms for a finished response. Stop sets a shared
 * flag that turns every pending and later wait into an "Aborted" response. The static constructor
 * calls Init, which allocates the slot arrays.
 */
using PelleVik.PlagiatSearch.Extensions;
using System;
using System.Threading;

namespace PelleVik.PlagiatSearch.Remote
{
  public static class CefProc
  {
    /// <summary>
    /// Volatile so waiting threads see Stop without taking a lock; only Init clears it.
    /// </summary>
    private static volatile bool _IsStopped = false;

    static CefProc()
    {
      Init();
    }

    public static void Init()
    {
      CefProcState.InitCefProcStates();
      _IsStopped = false;
    }

    public static void Stop()
    {
      _IsStopped = true;

      for (int i = 0; i < CefProcState.NumTabs; i++)
      {
        // A new request placed in a tab's slot makes GetCefProcResponse for the old request there
        // return "Aborted".
        DoRequestWithoutResponse(new CefProcRequestState(DateTime.Now, i), false);
      }
    }

    public static void DoRequestWithoutResponse(CefProcRequestState req, bool startCefProcIfHanging)
    {
      CefProcState.SetCefProcRequest(req, startCefProcIfHanging);
    }

    public static CefProcResponseState DoRequestWithoutExc(CefProcRequestState req)
    {
      return _DoRequest(req);
    }

    public static CefProcResponseState DoRequestWithoutExc(CefProcRequestState req, bool requestOverrideForbidden)
    {
      // While this is set, SetCefProcRequest refuses any non-Exit request for this tab. It is
      // cleared once the wait ends, even if the wait timed out.
      req.OverrideForbidden = requestOverrideForbidden;
      var ret = _DoRequest(req);
      req.OverrideForbidden = false;
      return ret;
    }

    public static CefProcResponseState DoRequest(CefProcRequestState req, bool requestOverrideForbidden)
    {
      req.OverrideForbidden = requestOverrideForbidden;
      var ret = _DoRequest(req);
      req.OverrideForbidden = false;
      // A null result is returned unchanged; only an error response is turned into an exception.
      if (ret != null && ret.Error != null)
      {
        throw new Exception(ret.Error.Message, ret.Error);
      }
      return ret;
    }

    private static CefProcResponseState _DoRequest(CefProcRequestState req)
    {
      if (_IsStopped)
      {
        return new CefProcResponseState(DateTime.Now, new Exception("Aborted"), req.TabNum, req.Id);
      }

      if (CefProcState.IsCefProcExitRequest(req.TabNum))
      {
        return new CefProcResponseState(DateTime.Now, new Exception("Aborted"), req.TabNum, req.Id);
      }

      // This returns false if the tab does not exist, the tab holds an Exit request, or an
      // override-forbidden request still holds the slot. In each case the loop retries until a
      // stop, a hang or the timeout.
      while (!CefProcState.SetCefProcRequest(req, true))
      {
        if (_IsStopped)
        {
          return new CefProcResponseState(DateTime.Now, new Exception("Aborted"), req.TabNum, req.Id);
        }

        if (CefProcState.IsHanging())
        {
          // не ждем
          return new CefProcResponseState(DateTime.Now, new Exception("Aborted"), req.TabNum, req.Id);
        }

        // The timeout counts from req.StartTime, not from this call. For example, with Timeout
        // 3000 and StartTime 2000 ms ago, about 1000 ms of waiting remains.
        var dur = DateTime.Now - req.StartTime;
        if (dur.TotalMilliseconds > req.Timeout)
        {
          return new CefProcResponseState(DateTime.Now, new Exception("The request timed out"), req.TabNum, req.Id);
        }
        Thread.Sleep(CefProcState.CEF_PROC_STATE_POLL_TIME);
      }

      CefProcResponseState ret = null;
      do
      {
        // The sleep comes before the first read, so the first check happens one poll period after
        // the request is placed.
        Thread.Sleep(CefProcState.CEF_PROC_STATE_POLL_TIME);
        ret = CefProcState.GetCefProcResponse(req);
        if (ret != null)
        {
          break;
        }

        if (_IsStopped)
        {
          return new CefProcResponseState(DateTime.Now, new Exception("Aborted"), req.TabNum, req.Id);
        }

        if (CefProcState.IsHanging())
        {
          // не ждем
          return new CefProcResponseState(DateTime.Now, new Exception("Aborted"), req.TabNum, req.Id);
        }

        var dur = DateTime.Now - req.StartTime;
        if (dur.TotalMilliseconds > req.Timeout)
        {
          return new CefProcResponseState(DateTime.Now, new Exception("The request timed out"), req.TabNum, req.Id);
        }
      } while (true);

      return ret;
    }
  }
}
