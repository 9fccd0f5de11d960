using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Agilent.SA.SystemInternal;
using Agilent.SA.Utils;

namespace Agilent.SA.Utility
{
    /// <summary>
    /// Samples CPU busy about once a second on a thread-pool timer. It keeps a sliding window of
    /// SecondsToAverage + 1 readings with a running sum.
    /// </summary>
    public class CpuBusyHistory : IDisposable
    {
        public CpuBusyHistoryUpdatedDelegate CpuBusyHistoryUpdated;

        private List<float> _cpuBusyHistory = new List<float>();
        private object _lockObj = new object();
        private float _cumulativeCpuBusy;
        private int _maxCpuBusy;
        private bool _maxCpuBusyValid;
        private int _secondsToAverage;
        private int _historyDepth;
        private const int _timerInitFire = 100;
        private const int _timerPeriod = 1000;
        private System.Threading.Timer _timer;
        private int _onTimerCounter;
        static int _CpuUsageQueryFailureCounter;

        public CpuBusyHistory()
        {
            this.SecondsToAverage = 5;
            this._timer = new Timer(new TimerCallback(this.OnTimerTick), null, _timerInitFire, _timerPeriod);
        }

        /// <summary>
        /// Compute the CPU busy values and call CpuBusyHistoryUpdated (if set).
        /// </summary>
        /// <param name="state"></param>
        private void OnTimerTick(object state)
        {
            // If the previous tick is still running, this tick is dropped instead of overlapping.
            // The flag is cleared at the end.
            if (Interlocked.CompareExchange(ref _onTimerCounter, 1, 0) == 0)
            {
                int averageCpuBusy = 0;
                int maxCpuBusy = 0;
                int historySeconds = 0;
                float last = -1;
                lock (this._lockObj)
                {
                    try
                    {
                        last = SystemUtils.GetPercentProcessorTime();
                    }
                    catch (Exception e)
                    {
                        last = -1;
                        MessageLogger.Instance.PublishException("CpuBusyHistory:OnTimerTick():SystemUtils.GetPercentProcessorTime ", e);
                    }
                    // A negative reading counts as a failure and leaves the history untouched.
                    if (last < 0)
                    {
                        _CpuUsageQueryFailureCounter++;
                    }
                    else
                    {
                        this._maxCpuBusyValid = false;
                        this._cpuBusyHistory.Add(last);
                        this._cumulativeCpuBusy += last;
                        // Drop the oldest samples to keep the depth. With SecondsToAverage 5 the
                        // depth is 6, so the 7th sample evicts the 1st and its value is subtracted
                        // from the sum.
                        while (this._cpuBusyHistory.Count > this._historyDepth)
                        {
                            this._cumulativeCpuBusy -= this._cpuBusyHistory[0];
                            this._cpuBusyHistory.RemoveAt(0);
                        }
                        // These getters take the same lock again. Monitor is reentrant on the same
                        // thread.
                        averageCpuBusy = this.AverageCpuBusy;
                        maxCpuBusy = this.MaxCpuBusy;
                        historySeconds = this.CpuHistorySeconds;
                        _CpuUsageQueryFailureCounter = 0;
                    }
                }
                // After four consecutive failures (counter > 3), the timer is disposed, and
                // nothing in this class restarts it.
                if (_CpuUsageQueryFailureCounter > 3 && _timer != null)
                {
                    _CpuUsageQueryFailureCounter = 0;
                    _timer.Dispose();
                    _timer = null;
                    MessageLogger.Instance.Publish("CpuBusyHistory timer is stopped.", EventLogEntryType.Warning);
                }
                // The callback runs outside the lock, and only for a successful reading.
                if (this.CpuBusyHistoryUpdated != null && last != -1)
                {
                    this.CpuBusyHistoryUpdated((int)Math.Round(last), averageCpuBusy, maxCpuBusy, historySeconds);
                }
                Interlocked.Add(ref _onTimerCounter, -1);
            }
        }
        /// <summary>
        /// The simple cumulative average CPU Busy as a non-negative integer percent over the retained history
        /// (cleared by Reset()).
        /// </summary>
        public int AverageCpuBusy
        {
            get
            {
                lock (this._lockObj)
                {
                    if (this._cpuBusyHistory.Count < 1)
                    {
                        return 0;
                    }
                    // Math.Round rounds halves to even: a sum of 150 over 4 samples is 37.5, which
                    // gives 38.
                    return (int)Math.Round(this._cumulativeCpuBusy / this._cpuBusyHistory.Count);
                }
            }
        }
        /// <summary>
        /// The maximum CPU busy over the retained history (cleared by Reset()),
        /// as a non-negative integer percent.
        /// </summary>
        public int MaxCpuBusy
        {
            get
            {
                lock (this._lockObj)
                {
                    if (!this._maxCpuBusyValid)
                    {
                        // Starting at 0 makes an empty history report 0.
                        float maximum = 0;
                        foreach (float cpuBusy in this._cpuBusyHistory)
                        {
                            if (cpuBusy > maximum)
                            {
                                maximum = cpuBusy;
                            }
                        }
                        this._maxCpuBusy = (int)Math.Round(maximum);
                        this._maxCpuBusyValid = true;
                    }
                    return this._maxCpuBusy;
                }
            }
        }
        /// <summary>
        /// The last CPU Busy value, as a non-negative integer percent.
        /// </summary>
        public int LastCpuBusy
        {
            get
            {
                lock (this._lockObj)
                {
                    if (this._cpuBusyHistory.Count < 1)
                    {
                        return 0;
                    }
                    return (int)Math.Round(this._cpuBusyHistory[this._cpuBusyHistory.Count - 1]);
                }
            }
        }
        /// <summary>
        /// The configured number of seconds over which to average CPU Busy readings, as a non-negative int. (assumes 1 reading per second)
        /// </summary>
        public int SecondsToAverage
        {
            get
            {
                return this._secondsToAverage;
            }
            set
            {
                this._secondsToAverage = value;
                int oldHistoryDepth = this._historyDepth;
                // One more sample than seconds, so 6 readings span 5 one-second intervals.
                this._historyDepth = this._secondsToAverage + 1;
                // Only shrinking trims the history. The sum is recomputed from the remaining
                // samples and the max cache is invalidated. Growing lets the history fill
                // naturally.
                if (oldHistoryDepth > this._historyDepth)
                {
                    lock (this._lockObj)
                    {
                        while (this._cpuBusyHistory.Count > this._historyDepth)
                        {
                            this._cpuBusyHistory.RemoveAt(0);
                        }
                        this._maxCpuBusyValid = false;
                        this._cumulativeCpuBusy = 0;
                        foreach (float cpuBusy in this._cpuBusyHistory)
                        {
                            this._cumulativeCpuBusy += cpuBusy;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the length of time, in seconds, the history represents.
        /// </summary>
        public int CpuHistorySeconds
        {
            get
            {
                // The period multiplies and divides out, leaving count - 1. For example, 6 samples
                // gives 5, and an empty history gives -1.
                return ((this._cpuBusyHistory.Count - 1) * CpuBusyHistory._timerPeriod) / CpuBusyHistory._timerPeriod;    // Return seconds apx
            }
        }
        /// <summary>
        /// Clears current history of CPU busy values.
        /// </summary>
        public void Reset()
        {
            lock (this._lockObj)
            {
                this._cumulativeCpuBusy = 0;
                this._cpuBusyHistory.Clear();
                this._maxCpuBusyValid = false;
            }
        }

        // Implement IDisposable.
        public void Dispose()
        {
            if (_timer != null)
            {
                // Timeout.Infinite for both arguments stops further callbacks before disposal.
                _timer.Change(-1, -1);
                _timer.Dispose();
                _timer = null;
            }
        }

    }

}
