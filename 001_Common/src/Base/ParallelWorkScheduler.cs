using System.Threading;
using System;
using System.Collections.Generic;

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
    public override void Send(SendOrPostCallback d, object state) {
      var evh = new EventWaitHandle(false, EventResetMode.AutoReset);
      _sendPostAction.Invoke(o => {
        d(o);
        evh.Set();
        }, state);
      evh.WaitOne();
    }
    public override void Post(SendOrPostCallback d, object state) {
      _sendPostAction.Invoke(d, state);
    }
  }
}
