namespace PelleVik.PlagiatSearch.Remote {
  using PelleVik.PlagiatSearch.Extensions;
  using Newtonsoft.Json;
  using System;
  using System.Collections.Generic;

  /// <summary>
  /// Состояние процесса ChromiumEmbeddedFramework
  /// </summary>
  public static class CefProcState {
    /// <summary>
    /// Период опроса событий
    /// </summary>
    public const int CEF_PROC_STATE_POLL_TIME = 50;
    /// <summary>
    /// Процесс работает, но не отвечает на запросы. (если задержка ответа была, но она подошла к указанному таймауту запроса то на крайний случай ответ не вернем и работа завершается. после таймаута идет рестарт процесса)
    /// </summary>
    private const int MAX_IDLE_TIME = 5000;
    /// <summary>
    /// Обновление каждые 3 секунды, чтобы задержка не была выше 3000+3000 = 6000мс
    /// <remarks>
    /// Было изначально 1000мс, но чаще выдавался ".Net Run-Time Exception - attempted to read or write protected memory. This is often an indication that other memory is corrupt."
    /// В разработке данная проблема не возникала, но таймер там указан 500мс и пока непонятно с чем это было связано.
    /// </remarks>
    /// </summary>
    public const int MAX_CEF_PROC_UPDATE_TIME = 3000;
    /// <summary>
    /// Максимальный интервал достаточный для запуска процесса перед снятием Hanging. Нельзя увеличивать.
    /// </summary>
    private const int MAX_CEF_PROC_START_TIME = 10000;
    /// <summary>
    /// Both arrays are indexed by tab number and always replaced together under _Sync, so a slot's
    /// request and its answer stay paired.
    /// </summary>
    private static volatile CefProcRequestState[] _CefProcRequests;
    private static volatile CefProcResponseState[] _CefProcResponses;
    private static object _Sync = new object();
    private static DateTime _LastUpdateTime = DateTime.MinValue;
    private static object _LUTSync = new object();
    private static DateTime _LastCefProcStartTime = DateTime.MinValue;
    private static object _LCPSTSync = new object();
    private static List<DateTime> _CefProcStartCounter = new List<DateTime>();
    private static object _CPSCSync = new object();
    /// <summary>
    /// Инициализация состояния
    /// </summary>
    internal static void InitCefProcStates() {
      _StartCefProcIfHanging();
      lock (_Sync) {
        // Only one slot is created, so NumTabs is 1 after init and tab 0 is the only valid TabNum.
        _CefProcRequests = new CefProcRequestState[1];
        _CefProcResponses = new CefProcResponseState[1];
      }
    }
    /// <summary>
    /// Инициализация начальных значений
    /// </summary>
    internal static void InitAtTheStart() {
      lock (_LUTSync) {
        _LastUpdateTime = DateTime.Now;
      }
      lock (_CPSCSync) {
        _CefProcStartCounter.Add(DateTime.Now);
      }
    }

    internal static void RefreshLastUpdateTime() {
      lock (_LUTSync) {
        _LastUpdateTime = DateTime.Now;
      }
    }
    /// <summary>
    /// Отправка ответа процессу
    /// </summary>
    /// <param name="resp">ответ</param>
    internal static void SetCefProcResponse(CefProcResponseState resp) {
      lock (_Sync) {
        // An answer is kept only for a slot whose request has already been handed out by
        // StartCefProcRequests; a late answer for a slot that was never started is dropped.
        if (resp.TabNum < NumTabs && _CefProcRequests[resp.TabNum] != null && _CefProcRequests[resp.TabNum].IsStarted) {
          _CefProcResponses[resp.TabNum] = resp;
        }
      }
    }

    internal static bool SetCefProcRequest(CefProcRequestState request, bool startCefProcIfHanging) {
      if ( IsCefProcSlotExist(request.TabNum) && !IsCefProcExitRequest(request.TabNum) ) {
        if (startCefProcIfHanging) {
          _StartCefProcIfHanging();
        }
        lock (_Sync) {
          // An Exit request may replace even a request that forbids overriding, which is how Stop
          // reaches a busy tab.
          if (_CefProcRequests[request.TabNum] != null && _CefProcRequests[request.TabNum].OverrideForbidden && request.CefProcAction != CefProcAction.Exit ) {
            return false;
          } else {
            // The replacement is marked as not started and the old answer is cleared, so the next
            // poll hands it out afresh and a stale answer cannot be returned for it.
            request.IsStarted = false;
            _CefProcRequests[request.TabNum] = request;
            _CefProcResponses[request.TabNum] = null;
          }
        }
        return true;
      }
      return false;
    }
    /// <summary>
    /// Получение новых запросов с пометкой их как запущенных
    /// </summary>
    internal static List<CefProcRequestState> StartCefProcRequests() {
      lock (_Sync) {
        List<CefProcRequestState> requests = new List<CefProcRequestState>();
        for (var i = 0; i < NumTabs; i++)
        {
          if ( _CefProcRequests[i] != null && !_CefProcRequests[i].IsStarted ) {
            _CefProcRequests[i].IsStarted = true;
            requests.Add( _CefProcRequests[i]);
          }
        }
        return requests;
      }
    }

    internal static void ResetSoftExitSignal()
    {
      lock (_Sync)
      {
        for (var i = 0; i < NumTabs; i++)
        {
          // Pending SoftExit requests are marked started without being returned, so
          // StartCefProcRequests never hands them out.
          if (_CefProcRequests[i] != null && !_CefProcRequests[i].IsStarted && _CefProcRequests[i].CefProcAction == CefProcAction.SoftExit )
          {
            _CefProcRequests[i].IsStarted = true;
          }
        }
      }
    }

    internal static int NumTabs {
      get {
        // Before InitCefProcStates the array is null, so this is 0 and every loop over tabs does
        // nothing.
        return _CefProcRequests?.Length ?? 0;
      }
    }

    internal static CefProcResponseState GetCefProcResponse(CefProcRequestState req) {
      _StartCefProcIfHanging();
      lock (_Sync) {
        // Reference comparison: if another request took the slot, this caller is told it was
        // aborted rather than waiting forever.
        if ((object)_CefProcRequests[req.TabNum] != (object)req) {
          return new CefProcResponseState(DateTime.Now, new Exception("Aborted"), req.TabNum, req.Id);
        }

        // An answer carrying another request's Id yields null so the caller keeps polling until
        // its own answer or a timeout.
        if (_CefProcResponses[req.TabNum] != null && _CefProcResponses[req.TabNum].RequestId != req.Id) {
          return null;
        }

        if (_CefProcResponses[req.TabNum] != null && _CefProcResponses[req.TabNum].IsFinished) {
          return _CefProcResponses[req.TabNum];
        }
      }
      return null;
    }

    internal static bool IsCefProcExitRequest(int tabNum)
    {
      // Reads without _Sync and assumes tabNum is in range; callers check IsCefProcSlotExist first
      // or index it themselves.
      var req = _CefProcRequests[tabNum];
      if (req != null && req.CefProcAction == CefProcAction.Exit)
      {
        return true;
      }

      return false;
    }

    internal static bool IsCefProcSlotExist(int tabNum) {
      if (_CefProcRequests == null) {
        return false;
      }

      if (tabNum < 0) {
        return false;
      }

      if (tabNum >= NumTabs) {
        return false;
      }

      return true;

    }

    internal static bool IsHanging() {
      lock (_CPSCSync) {
        var lastUpdateTime = DateTime.MinValue;
        lock (_LUTSync) {
          lastUpdateTime = _LastUpdateTime;
        }
        // если время после последнего обновления больше чем max, то возникло зависание
        if ((DateTime.Now - lastUpdateTime).TotalMilliseconds > MAX_IDLE_TIME) {
          // но с момента последнего запуска процесса скорее всего связи еще не было
          if (_CefProcStartCounter.Count > 0) {
            // Within 15000 ms of the last recorded start, silence is not treated as a hang because
            // the process may not have connected yet; e.g. idle 6000 ms but started 8000 ms ago
            // gives false.
            if ( (DateTime.Now - _CefProcStartCounter[_CefProcStartCounter.Count - 1]).TotalMilliseconds <= 15000) {
              return false;
            }
          }
          return true;
        }
      }
      return false;
    }

    private static void _StartCefProcIfHanging() {
    }
  }

}
