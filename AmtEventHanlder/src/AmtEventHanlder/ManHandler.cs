/*
 * Runs the named-pipe server for client requests and stops it after a quiet period with no active
 * clients. Run accepts connections and starts one thread per pipe, and ThreadProc counts the
 * client in, lets WebAmtRequest serve it, closes the pipe and counts it out. mRunCount and mTimer
 * are shared by these threads and change under the lock on mTimer. When the timer fires, the
 * server stops, accept returns null and Run returns.
 */
using PipeIpc;
using System.Threading;
using LogsSpace;
using System.Timers;
namespace AmtEventHanlder
{
    class ManHandler
    {
        /// <summary>
        /// Number of clients currently inside ThreadProc; the count is 0 before the first accept.
        /// </summary>
        private long mRunCount;
        public void addCount()
        {
            lock (mTimer)
            {
                Interlocked.Increment(ref mRunCount);
                mTimer.Stop();
            }
        }
        public void removeCount()
        {
            // The last client to finish restarts the idle countdown; the count and the timer change
            // under one lock, so a client that starts meanwhile always stops it.
            lock (mTimer)
            {
                if (Interlocked.Decrement(ref mRunCount) == 0)
                {
                    mTimer.Start();
                }
            }
        }
        private logs mlog = new logs("AmtServer", true);
        private PipeIpc.PipeServer mServer = new PipeIpc.PipeServer("Amt2357ClientRequest");
        /// <summary>
        /// 1000*60*5 ms is 300000 ms. AutoReset is off, so the timer fires at most once per Start,
        /// and the constructor does not start it, so the countdown begins only when the first
        /// client finishes.
        /// </summary>
        private System.Timers.Timer mTimer = new System.Timers.Timer(1000 * 60 * 5);//timer for 5 minute
        public ManHandler()
        {
            mServer.setMaxConnectCount(254);
            mServer.setBufferSize(4096);
            GeneralComponent.Util.setlog(mlog);
            mTimer.Elapsed += new ElapsedEventHandler(timerHandler);
            mTimer.AutoReset = false;
        }
        private void timerHandler(object sender, ElapsedEventArgs e)
        {
            //run stop
            log("stop for leave  process");
            mServer.stop();
        }
        public void ThreadProc(NamedPipe pipe)
        {
            addCount();
            WebAmtRequest webRequest = new WebAmtRequest(pipe, mlog, this);
            webRequest.run();
            pipe.close();
            removeCount();
        }
        public void Run()
        {
            while (true)
            {
                NamedPipe pipe = mServer.accept();
                if (pipe == null)
                {
                    //server stopped, leave the process
                    log("leave");
                    return;
                }
                // A new connection stops any running countdown before its thread starts, so the
                // server is not stopped between accept and addCount.
                lock (mTimer) { mTimer.Stop(); }
                Thread t = new Thread(() => ThreadProc(pipe));
                t.Start();
            }
        }
        public void log(string msg)
        {
            System.Diagnostics.Trace.WriteLine(msg);
            mlog.log(msg);
        }
    }
}
