/*
 * Accepts clients on a named pipe one at a time. accept creates a fresh server instance and blocks
 * until a client connects. It then hands the stream to a new NamedPipe and forgets it, so the
 * caller owns and closes it. stop, called from another thread, cancels the wait, after which
 * accept closes the instance and returns null.
 */
using System;
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics;
using LogsSpace;
using GeneralComponent;
namespace PipeIpc
{
    class PipeServer
    {

        private NamedPipeServerStream mServer;
        private Task mServerTask;
        private CancellationTokenSource mCt;
        private int mBufferSize = 4096;
        /// <summary>
        /// Passed as the maximum instance count. At 1, no new instance under the same name can be
        /// made while an accepted pipe is still open.
        /// </summary>
        private int mMaxConnectCount = 1;
        private string mServieName;
        private logs mlogs;
        public PipeServer(string name)
        {
            mServer = null;
            mServieName = name;
        }

        public void setlogs(logs logs)
        {
            mlogs = logs;
        }

        public void setBufferSize(int size)
        {
            mBufferSize = size;
        }

        public void setMaxConnectCount(int count)
        {
            mMaxConnectCount = count;
        }

        public NamedPipe accept()
        {
             NamedPipe pipe = null;
            try
            {
                mServer = new NamedPipeServerStream(mServieName, PipeDirection.InOut,
                mMaxConnectCount, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, mBufferSize, mBufferSize);

                mCt = new CancellationTokenSource();
                mServerTask = mServer.WaitForConnectionAsync(mCt.Token);

                mServerTask.Wait();
            }
            catch (Exception acceptEx)
            {
                log(acceptEx.Message);
                closeServer();
                return null;

            }
             pipe = new NamedPipe(mServer, mBufferSize);
            pipe.setlogs(mlogs);
            // Clearing both fields keeps stop, closeServer and the finalizer from touching the
            // stream now owned by the pipe.
            mCt = null;
            mServer = null;
          
            return pipe;
        }



        public void log(string msg)
        {
            Trace.WriteLine(msg);
            if (mlogs != null)
            {
                mlogs.log(msg);
            }
        }

        public void stop()
        {
            if (mCt != null)
            {
                mCt.Cancel();
                mCt = null;
            }
        }
        public void closeServer()
        {
            if (mServer != null)
            {
                mServer.Close();
                mServer = null;
            }
        }

        ~PipeServer()
        {
            closeServer();
        }
    }
}
