/*
 * Synchronous wrapper over ClientWebSocket for exchanging text messages. connect builds a wss or
 * ws URL from the host and port, opens the socket and creates the cancellation source. send, read
 * and setclose block on the async calls and return at once while that source is null, which holds
 * before a successful connect and after stop. read reassembles one message from 256-byte fragments
 * into a reused stream. Failures are logged and reported as false or null rather than thrown.
 */
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Net;
using System.IO;
using System.Text;
using System.Diagnostics;
using LogsSpace;

namespace NetComponent
{
    public class WebSocketClient
    {
        private int mPort;
        /// <summary>
        /// Host used when only the port constructor is called.
        /// </summary>
        private string mIp = "127.0.0.1";
        private string mSubProtocol;
        //--------------------------------
        private bool mIgnoreCert = false;
        /// <summary>
        /// Secure wss by default; setWsMode switches to plain ws.
        /// </summary>
        private bool mIsWss = true;
        //--------------------------------
        private LogsSpace.logs mlog;
        //--------------------------------
        private ClientWebSocket mCws;
        /// <summary>
        /// Reused by every read call and emptied at the start of each one.
        /// </summary>
        private MemoryStream mStream = new MemoryStream();
        private CancellationTokenSource mCancelToken;
        public WebSocketClient(string ip, int port)
        {
            mIp = ip;
            mPort = port;
        }

        public WebSocketClient(int port)
        {
            mPort = port;
        }


        public void setlog(LogsSpace.logs hlog)
        {
            mlog = hlog;
        }

        public void setProtocol(string protocol)
        {
            mSubProtocol = protocol;
        }


        public void setWsMode()
        {
            mIsWss = false;
        }

        public bool connect()
        {
            var protocol = mIsWss ? "wss" : "ws";
            var url = protocol + "://" + mIp + ":" + mPort + "/";
            try
            {
                if(mIgnoreCert)
                 ServicePointManager.ServerCertificateValidationCallback = delegate { return true; };
                mCws = new ClientWebSocket();
                if (mSubProtocol != null && mSubProtocol.Length > 0)
                {
                    mCws.Options.AddSubProtocol(mSubProtocol);
                }
                mCancelToken = new CancellationTokenSource();
                // Blocks until the handshake ends; a failure arrives as an exception from Wait and
                // is handled below.
                mCws.ConnectAsync(new Uri(url), mCancelToken.Token).Wait();



            }
            catch (Exception e)
            {
                // Nulls both fields so the other methods treat the client as unconnected.
                if (mCws != null)
                    mCws.Dispose();
                if (mCancelToken != null)
                    mCancelToken.Dispose();
                mCws = null;
                mCancelToken = null;
                if (mIgnoreCert)
                    ServicePointManager.ServerCertificateValidationCallback = null;
                log("connect ws =" + e.Message);
                return false;
            }
            if (mIgnoreCert)
                ServicePointManager.ServerCertificateValidationCallback = null;
            return true;
        }


        public bool send(string value)
        {
            if (mCancelToken == null)
            {
                return false;
            }
            try
            {
                ArraySegment<Byte> segment = new ArraySegment<byte>(Encoding.UTF8.GetBytes(value));
                // endOfMessage true sends the whole string as one complete text message.
                mCws.SendAsync(segment, WebSocketMessageType.Text, true, mCancelToken.Token).Wait();
            }
            catch (Exception e)
            {
                log("send fail " + e.Message + ",value=" + value);
                return false;
            }
            return true;
        }

        public string read()
        {
            if (mCancelToken == null)
                return null;
            // Receive chunk size; longer messages take several ReceiveAsync calls.
            int size = 256;
            try
            {
                mStream.SetLength(0);//初始化
                ArraySegment<byte> segment = new ArraySegment<byte>(new byte[size]);
                WebSocketReceiveResult ret;
                do
                {
                    var task = mCws.ReceiveAsync(segment, mCancelToken.Token);
                    task.Wait();
                    ret = task.Result;
                    // A close frame, a non-text frame or an empty fragment all end the read with
                    // null, the same result a failure gives.
                    if (ret.MessageType == WebSocketMessageType.Close)
                        return null;

                    if (ret.MessageType != WebSocketMessageType.Text)
                    {
                        log("type error");
                        return null;
                    }

                    if (ret.Count == 0)
                    {
                        log("read count 0");
                        return null;
                    }
                    // A 600-byte message, for example, may be gathered as 256, 256 and 88 bytes
                    // before EndOfMessage.
                    mStream.Write(segment.Array, 0, ret.Count);//中間不能清空

                } while (!ret.EndOfMessage);


                // Decoding the whole message at once keeps multi-byte UTF-8 characters that span
                // fragments intact.
                return Encoding.UTF8.GetString(mStream.ToArray(), 0, (int)mStream.Length);

            }
            catch (Exception e)
            {
                log("read fail " + e.Message);
                return null;
            }
        }

        public void setclose()
        {
            // After stop the token is null, so no close handshake is sent.
            if (mCancelToken == null)
                return;
            try
            {
                mCws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Done", mCancelToken.Token).Wait();
            }
            catch (Exception e)
            {
                log("notifyClose fail " + e.Message);
            }
        }

        public void stop()
        {
            try
            {
                if (mCancelToken != null)
                {
                    // A call blocked on this token is cancelled, and its Wait throws; that method
                    // logs the error. Nulling the source makes send, read and setclose return at
                    // once afterwards.
                    mCancelToken.Cancel();
                    mCancelToken = null;
                }
            }
            catch (Exception)
            {
                //do nothing;
            }
        }
        public void log(string msg)
        {
            Trace.WriteLine(msg);
            if (mlog != null)
                mlog.log(msg);
        }

        ~WebSocketClient()
        {
            // The finalizer disposes the socket if connect left one.
            if (mCws != null)
                mCws.Dispose();

        }
    }
}
