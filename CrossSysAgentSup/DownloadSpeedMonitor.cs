/*
 * Times a transfer with a Stopwatch and turns the bytes received into a bytes-per-second rate.
 * Reset zeroes the timer, Start resumes it and clears the byte count, and Stop pauses it.
 */
using System.Diagnostics;

namespace CrossSysAgentSup
{
    internal class DownloadSpeedMonitor
    {
        #region Fields

        private readonly Stopwatch m_transferWatch = new Stopwatch();

        #endregion

        #region Properties

        public long BytesReceived { get; set; }

        public bool IsActive
        {
            get { return m_transferWatch.IsRunning; }
        }

        public double TotalSeconds
        {
            get { return m_transferWatch.Elapsed.TotalSeconds; }
        }

        #endregion

        #region Methods

        public void Reset()
        {
            m_transferWatch.Reset();
        }

        public void Start()
        {
            m_transferWatch.Start();
            BytesReceived = 0;
        }

        public void Stop()
        {
            m_transferWatch.Stop();
        }

        public long GetTransferSpeed()
        {
            // Milliseconds are floored at 1 so an unstarted timer cannot divide by zero. For
            // example, 5000 bytes over 2500 ms gives 5000*1000/2500 = 2000 bytes per second.
            long elapsedTime = m_transferWatch.ElapsedMilliseconds != 0 ? m_transferWatch.ElapsedMilliseconds : 1;
            return BytesReceived * 1000 / elapsedTime;
        }

        #endregion
    }
}
