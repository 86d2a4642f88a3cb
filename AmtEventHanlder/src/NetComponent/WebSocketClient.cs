using LogsSpace;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using System.Threading;
using System.Net.WebSockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace NetComponent
{
    public class WebSocketClient
    {

        private  int mPort;
        private string mSubProtocol;
       
        private string mIp = "127.0.0.1";
        private bool mIgnoreCert = false;
        private bool mIsWss = true;
        private LogsSpace.logs mlog;
        private ClientWebSocket mCws;
        private CancellationTokenSource mCancelToken;
        private MemoryStream mStream = new MemoryStream();
        public WebSocketClient(string ip,int port)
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
            string protocol = "wss";
            if(!mIsWss)
            {
                protocol = "ws";
            }
            string url = protocol + "://" + mIp + ":" + mPort + "/";
            try
            {
                // The certificate override is process-wide, so it is cleared again on both the
                // success and failure paths right after the connect attempt.
                if (mIgnoreCert)
                {
                    ServicePointManager.ServerCertificateValidationCallback =
                    (sender, cert, chain, error) => true;
                }
                mCws = new ClientWebSocket();
                if (mSubProtocol != null && mSubProtocol.Length > 0)
                {
                    mCws.Options.AddSubProtocol(mSubProtocol);
                }
                mCancelToken = new CancellationTokenSource();
                // Wait wraps failures in an AggregateException. The catch below then disposes and
                // nulls both objects and returns false.
                mCws.ConnectAsync(new Uri(url), mCancelToken.Token).Wait();

            }
            catch(Exception ex)
            {
                if (mCws != null)
                {
                    mCws.Dispose();
                }
                if (mCancelToken != null)
                {
                    mCancelToken.Dispose();
                }
                mCws = null;
                mCancelToken = null;
                if (mIgnoreCert)
                {
                    ServicePointManager.ServerCertificateValidationCallback = null;
                }
                log("connect ws =" + ex.Message);
                return false;
            }
            if (mIgnoreCert)
            {
                ServicePointManager.ServerCertificateValidationCallback = null;
            }
            return true;
        }

        
        public bool send(string value)
        {
            if(mCancelToken == null)
            {
                return false;
            }
            try
            {
             
                // The whole string goes out as one text message, with endOfMessage set.
                var buffer = new ArraySegment<byte>(Encoding.UTF8.GetBytes(value));
                mCws.SendAsync(buffer, WebSocketMessageType.Text, true, mCancelToken.Token).Wait();
              
            }
            catch(Exception ex)
            {
                log("send fail "+ ex.Message + ",value=" + value);
                return false;
            }
            return true;
        }

        
        public String read()
        {
           
            if(mCancelToken == null)
            {
                return null;
            }
            // Messages longer than the buffer arrive in pieces. With 256 bytes, a 600-byte message
            // takes at least three receives (256 + 256 + 88), each copied into mStream until
            // EndOfMessage.
            int BUFFER_SIZE = 256;
            try
            {
                // mStream is reused and cleared on each call, so reads must not overlap.
                mStream.SetLength(0);
             
                var buffer = new ArraySegment<byte>(new byte[BUFFER_SIZE]);
                WebSocketReceiveResult result = null;
                do
                {
                    var task = mCws.ReceiveAsync(buffer, mCancelToken.Token);

                    task.Wait();
                    result = task.Result;
                    
                    // A close frame, a binary frame or an empty fragment ends the read with null,
                    // dropping any bytes already gathered.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return null;
                    }
                    else if (result.MessageType != WebSocketMessageType.Text)
                    {
                        log("type error");
                        return null;
                    }
                    else if (result.Count == 0)
                    {
                        log("read count 0");
                        return null;
                    }
                    mStream.Write(buffer.Array, 0, result.Count);
                } while (!result.EndOfMessage);
         
                return Encoding.UTF8.GetString(mStream.ToArray(), 0, (int)(mStream.Length));
              
            }
            catch(Exception ex)
            {
                log("read fail " + ex.Message);
                return null;
            }
            
        }
       
        public void setclose()
        {
            if(mCancelToken == null)
            {
                return;
            }
            try
            {
                // Sends the close handshake and waits for it to finish. The socket is not disposed
                // here.
                mCws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Done", mCancelToken.Token).Wait();
            } catch(Exception ex)
            {
                log("notifyClose fail " + ex.Message);
            }
        }
       
        public void stop()
        {
            try
            {
                if (mCancelToken != null)
                {
                    // Any receive or send waiting on this token is cancelled. With the field null,
                    // all later calls return early until connect runs again.
                    mCancelToken.Cancel();
                    mCancelToken = null;
                }
            }
            catch (Exception)
            {

            }
        }
        
        public void log(string msg)
        {
            Trace.WriteLine(msg);
            if (mlog != null)
            {
                mlog.log(msg);
            }
        }

        ~WebSocketClient()
        {
            if (mCws != null)
            {
                mCws.Dispose();
            }
        }
    }
}
