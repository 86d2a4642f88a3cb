/*
 * Accepts named-pipe connections one at a time. Each accept creates a new server stream with the
 * configured instance limit and buffer sizes, waits for a client through a cancellable task, and
 * hands the connected stream to a new NamedPipe, which then owns it. stop cancels a wait in
 * progress, so accept closes its stream and returns null.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using LogsSpace;

namespace PipeIpc
{

    class PipeServer
    {
        NamedPipeServerStream mServer;
        private Task mServerTask;
        private CancellationTokenSource mCt;
        private string mServieName; //同服務名,但效果是一樣的
        private int mBufferSize = 4096;
        /// <summary>
        /// Passed as the maximum number of server instances for this pipe name.
        /// </summary>
        private int mMaxConnectCount = 1;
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
                // PipeOptions.Asynchronous lets the token cancel the connection wait.
                mServer = new NamedPipeServerStream(mServieName, PipeDirection.InOut,
                mMaxConnectCount, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, mBufferSize, mBufferSize);
                mCt = new CancellationTokenSource();

                mServerTask = mServer.WaitForConnectionAsync(mCt.Token);

                // A cancel or error surfaces as an exception from Wait and is handled by the catch
                // below.
                mServerTask.Wait();
            }
            catch (Exception e)
            {
                log(e.Message);
                closeServer();
                return pipe;
            }
            pipe = new NamedPipe(mServer, mBufferSize);
            pipe.setlogs(mlogs);
            // Dropping both references means stop and closeServer leave alone the stream that the
            // returned pipe now owns.
            mCt = null;
            mServer = null;
            return pipe;

        }

        public void log(string msg)
        {
            Trace.WriteLine(msg);

            if (mlogs != null)
                mlogs.log(msg);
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
            // Closes only a stream that was still waiting for a client.
            closeServer();
        }


    }
}
