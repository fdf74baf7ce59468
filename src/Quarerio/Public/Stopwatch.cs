/*
 * Measures elapsed milliseconds across pauses. _elapsed banks the time of earlier runs, and while
 * running, the ticks since _startTick are added to it.
 */
using System;

namespace Quarerio.Public
{
    /// <summary>
    /// Measures real time in milliseconds from Environment.TickCount, as a uint.
    /// </summary>
    public class Stopwatch
    {
        private int _startTick;
        private uint _elapsed;
        private bool _isRunning;

        public static Stopwatch StartNew()
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            return stopwatch;
        }

        public void Start()
        {
            // A Start while already running keeps the first start tick.
            if (!_isRunning)
            {
                _startTick = Environment.TickCount;
                _isRunning = true;
            }
        }

        public void Stop()
        {
            // Banks the time; a second Stop keeps the same value, since ElapsedMilliseconds
            // returns _elapsed when stopped.
            _elapsed = ElapsedMilliseconds;
            _isRunning = false;
        }

        public void Reset()
        {
            // Reset also stops the watch, so Restart must call Start after it.
            _elapsed = 0;
            _isRunning = false;
        }

        public void Restart()
        {
            Reset();
            Start();
        }

        public bool IsRunning
        {
            get { return _isRunning; }
        }

        public uint ElapsedMilliseconds
        {
            get
            {
                if (!_isRunning)
                    return _elapsed;
                // TickCount wraps after about 49.7 days; the unsigned difference stays right.
                return _elapsed + unchecked((uint)(Environment.TickCount - _startTick));
            }
        }
    }
}
