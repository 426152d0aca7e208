/*
 * Runs queued actions on the thread pool with at most `_nthreads` running at once, in the order
 * they were queued. The queue and the running count share `_lock`. Enqueue starts at most one
 * action, and each finishing action starts at most one more, so the count never goes above the
 * limit. CustomSynchronizationContext turns a single dispatch delegate into both Post, which does
 * not wait, and Send, which blocks.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

namespace Base {
  public class ParallelWorkScheduler {
    private readonly int _nthreads;
    private          int _inprogress;

    private readonly object _lock         = new object();

    private          Queue<Action> _q = new Queue<Action>();

    public ParallelWorkScheduler(int nthreads) {
      _nthreads = nthreads;
    }
    public void Enqueue(Action ac) {
      lock (_lock) {
        _q.Enqueue(ac);
        _Locked_Spin();
      }
    }
    #region Private Members
    /// <summary>
    /// Caller must hold `_lock`. It starts the next queued action only if fewer than `_nthreads`
    /// are running; with `_nthreads` 0 nothing ever runs.
    /// </summary>
    void _Locked_Spin() {
      if (_inprogress == _nthreads) {
        return;
      }
      if (_q.Count == 0) {
        return;
      }
      Action ac = _q.Dequeue();

      _inprogress++;
      ThreadUtil.QueueUserWorkItem(a => {
        try {
          ac.Invoke();
        } finally {
          lock (_lock) {
            _inprogress--;
            _Locked_Spin();
          }
        }
      });
    }
    #endregion
  }

  public class CustomSynchronizationContext : SynchronizationContext {
    Action<SendOrPostCallback, object> _sendPostAction;

    public CustomSynchronizationContext(Action<SendOrPostCallback, object> sendPostAction) {
      _sendPostAction = sendPostAction;
    }
    /// <summary>
    /// Blocks until the dispatched callback has run, then rethrows any exception it raised with its
    /// original stack trace through ExceptionDispatchInfo.
    /// </summary>
    public override void Send(SendOrPostCallback d, object state) {
      using var evh = new EventWaitHandle(false, EventResetMode.AutoReset);
      Exception error = null;
      _sendPostAction.Invoke(o => {
        try {
          d(o);
        } catch (Exception e) {
          error = e;
        } finally {
          evh.Set();
        }
        }, state);
      // An auto-reset event that is already set is still consumed here, so this also works when
      // the dispatch delegate runs the callback inline.
      evh.WaitOne();
      if (error != null) {
        ExceptionDispatchInfo.Capture(error).Throw();
      }
    }
    /// <summary>
    /// Passes the callback straight to the dispatch delegate without waiting for it.
    /// </summary>
    public override void Post(SendOrPostCallback d, object state) {
      _sendPostAction.Invoke(d, state);
    }
  }
}
