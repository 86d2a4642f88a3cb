/*
 * Serves one named-pipe client at a time and ends its serving loop after five idle minutes. Run
 * blocks in PipeServer.accept, hands each connection to a WebAmtRequest along with the shared
 * client dictionary and this handler, then closes the pipe. A one-shot timer runs only when no
 * request is being handled, the dictionary is empty and the WebSocket count is zero. When it
 * fires, its handler cancels the pending accept, which returns null and ends Run. addWs and
 * removeWs keep that count and stop or restart the timer.
 */
using LogsSpace;
using PipeIpc;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Timers;

namespace AmtComponent
{
    public class ManHandler
    {
        logs mlog = new logs("AmtServer", true);
        /// <summary>
        /// Shared with every WebAmtRequest; while it holds entries, the idle countdown is not
        /// started.
        /// </summary>
        private ConcurrentDictionary<String, StorageRedirection> mClientList = new ConcurrentDictionary<String, StorageRedirection>();

        private PipeServer mServer = new PipeServer("Amt2357Dameon");

        System.Timers.Timer mTimer = new System.Timers.Timer(1000 * 60 * 5); //5分鐘

        //---------------------------------

        private bool mRun;

        /// <summary>
        /// Number of open WebSocket sessions, changed only through Interlocked so concurrent calls
        /// don't lose updates.
        /// </summary>
        long mWsCount;

        public ManHandler()
        {
            // Sends Util.log output to this handler's log file as well.
            GeneralComponent.Util.setlog(mlog);
            mTimer.Elapsed += new ElapsedEventHandler(timerHandler);
            // One-shot: each Start gives at most one Elapsed, so the server is stopped once per
            // idle period.
            mTimer.AutoReset = false;
        }


        public void addWs()
        {
            Interlocked.Increment(ref mWsCount);
            // Any new session cancels a shutdown countdown that is in progress.
            mTimer.Stop();
        }


        public void removeWs()
        {
            // Uses the same lock as Run so this check and Start can't interleave with Run's Stop
            // and its mRun = true.
            lock (mTimer)
            {
                // Only the step down to zero can restart the countdown; a drop from 2 to 1 leaves
                // the timer off.
                if (Interlocked.Decrement(ref mWsCount) == 0)
                    if (mClientList.IsEmpty && !mRun)
                    {
                        mTimer.Start();
                    }
            }
        }


        private void timerHandler(Object sender, ElapsedEventArgs e)
        {
            log("stop for leave  process");
            // Cancels the connection wait in Run, so accept returns null and the loop breaks.
            mServer.stop();
        }


        public void Run()
        {
            while (true)
            {
                // Blocks until a client connects; null comes back on failure or after stop.
                NamedPipe pipe = mServer.accept();

                if (pipe == null)
                {
                    log("leave");
                    break;
                }

                lock (mTimer)
                {
                    // Stopping the timer and setting mRun together keeps removeWs from starting a
                    // countdown while this request is handled.
                    mTimer.Stop();
                    mRun = true;
                }
                WebAmtRequest webRequest = new WebAmtRequest(pipe, mlog, mClientList, this);
                // Runs synchronously, so the next accept waits until this request has finished.
                webRequest.run();

                pipe.close();

                mRun = false;

                // The countdown restarts only when there are no clients and no WebSocket sessions.
                if (mClientList.IsEmpty)
                {
                    if (Interlocked.Read(ref mWsCount) == 0)
                    {
                        mTimer.Start();
                    }
                }
            }
        }

        public void log(string msg)
        {
            Trace.WriteLine(msg);
            mlog.log(msg);
        }
    }
}
