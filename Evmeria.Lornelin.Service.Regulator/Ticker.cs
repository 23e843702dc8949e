/*
 * Wraps a System.Timers.Timer that fires every timerDuration milliseconds on thread-pool threads.
 * It forwards each Elapsed event as eTick and passes the Ticker itself, so handlers can read
 * Identifier and Master.
 */
using System;
using System.Timers;
using System.Configuration; //Needed for app.config
using Evmeria.Lornelin.Service.Logging;

namespace Evmeria.Lornelin.Service.Regulator
{
    [Serializable]
    public delegate void RegulatorHandler(object sender);

    public class Ticker
    {
        public event RegulatorHandler eTick;

        public int Identifier { get { return identifier; } }
        public string Master { get { return master; } }
        private string master = string.Empty;
        int identifier = -1;

        private Timer myTimer;
        private double tTick;

        public Ticker(int id, double timerDuration, string regulatingFor)
        {
            tTick = timerDuration;
            myTimer = new Timer(tTick);
            myTimer.Elapsed += new ElapsedEventHandler(myTimer_Elapsed);
            master = regulatingFor;
            identifier = id;
        }

        void myTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            LogWriter.Log(string.Format("{0} Ticking; Duration {1} ------------>", master, tTick.ToString()), "Ticker", EventLogEntryType.Information);

            if (eTick != null)
            {
                // With no subscribers, the tick is only logged.
                eTick(this);
            }
        }

        public void Start()
        {
            try
            {
                myTimer.Start();
            }
            catch (Exception ex)
            {
                LogWriter.Log(ex.ToString(), this.ToString(), EventLogEntryType.Error);
            }
        }

        public void Stop()
        {
            try
            {
                // Disposing makes a Ticker single-use, so the regulator builds new Tickers on each
                // reload instead of restarting old ones.
                myTimer.Stop();
                myTimer.Dispose();
            }
            catch (Exception ex)
            {
                LogWriter.Log(ex.ToString(), this.ToString(), EventLogEntryType.Error);
            }
        }
    }
}
