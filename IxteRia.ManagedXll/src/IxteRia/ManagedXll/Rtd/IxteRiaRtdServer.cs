using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Office.Interop.Excel;

namespace IxteRia.ManagedXll.Rtd
{
    /// <summary>
    /// The RTD server through which async and observable functions reach their cells. Excel runs
    /// ConnectData inside the worksheet's RTD call, so LastTopic tells that call which topic is
    /// new; values then arrive on any thread (AddTopicValue), Excel is told through UpdateNotify
    /// and collects them with RefreshData.
    /// </summary>
    [ComVisible(true)]
    public class IxteRiaRtdServer : IRtdServer
    {
        /// <summary>The topic connected last, or -1 once the caller has taken it.</summary>
        public static int LastTopic = -1;

        static readonly object _lock = new object();
        static readonly Dictionary<int, object> _newValues = new Dictionary<int, object>();
        static readonly Dictionary<int, List<IDisposable>> _disposables = new Dictionary<int, List<IDisposable>>();
        static IRTDUpdateEvent _callback;
        static SynchronizationContext _context;

        public int ServerStart(IRTDUpdateEvent CallbackObject)
        {
            _callback = CallbackObject;
            _context = SynchronizationContext.Current;
            return 1;
        }

        /// <summary>The cell shows #N/A until the topic's first value arrives.</summary>
        public object ConnectData(int TopicID, ref Array Strings, ref bool GetNewValues)
        {
            LastTopic = TopicID;
            GetNewValues = true;
            return "#N/A";
        }

        /// <summary>The topics with new values and their latest values, as object[2, count].</summary>
        public Array RefreshData(ref int TopicCount)
        {
            lock (_lock)
            {
                var data = new object[2, _newValues.Count];
                int i = 0;
                foreach (var kv in _newValues)
                {
                    data[0, i] = kv.Key;
                    data[1, i] = kv.Value;
                    i++;
                }
                TopicCount = i;
                _newValues.Clear();
                return data;
            }
        }

        /// <summary>No cell uses the topic any more: its subscriptions are disposed.</summary>
        public void DisconnectData(int TopicID)
        {
            List<IDisposable> ds;
            lock (_lock)
            {
                _newValues.Remove(TopicID);
                if (_disposables.TryGetValue(TopicID, out ds))
                    _disposables.Remove(TopicID);
            }
            if (ds != null)
                ds.ForEach(d => d.Dispose());
        }

        public int Heartbeat()
        {
            return 1;
        }

        public void ServerTerminate()
        {
            int[] topics;
            lock (_lock)
            {
                topics = new int[_disposables.Count];
                _disposables.Keys.CopyTo(topics, 0);
            }
            foreach (var t in topics)
                DisconnectData(t);
            _callback = null;
        }

        /// <summary>Keeps the latest value of the topic and tells Excel, on its own thread when known.</summary>
        public static void AddTopicValue<T>(int topic, T value)
        {
            bool notify;
            lock (_lock)
            {
                notify = _newValues.Count == 0;
                _newValues[topic] = value;
            }
            var callback = _callback;
            if (!notify || callback == null)
                return;
            if (_context != null)
                _context.Post(_ => callback.UpdateNotify(), null);
            else
                callback.UpdateNotify();
        }

        /// <summary>Ties a subscription to the topic, so that disconnecting the topic disposes it.</summary>
        public static void AddDisposableTopic<T>(int topic, IDisposable disposable)
        {
            lock (_lock)
            {
                List<IDisposable> ds;
                if (!_disposables.TryGetValue(topic, out ds))
                    _disposables[topic] = ds = new List<IDisposable>();
                ds.Add(disposable);
            }
        }
    }
}
