/*
 * Serves one pipe request and writes one answer string back on the same pipe. The request text is
 * split on newlines into at least seven fields: the first picks start, stop or query, and the
 * second is the AMT IP. Storage redirection sessions live in a dictionary shared with the handler,
 * so a session started by one request can be queried or stopped by a later one.
 */
using LogsSpace;
using PipeIpc;
using System;
using System.Collections.Concurrent;

namespace AmtComponent
{
    /// <summary>
    /// One pipe request: start\nAMT-IP\nACCOUNT\nPASSWORD\nTLS(1|0)\nISO\nFLOPPY, stop\nAMT-IP or
    /// query\nAMT-IP, answered with one string. Sessions stay in the handler's list, keyed by AMT IP.
    /// </summary>
    class WebAmtRequest
    {
        private NamedPipe mPipe;
        private logs mlog;
        /// <summary>
        /// Shared by reference with the handler and keyed by AMT IP. A key is added only when a
        /// session's start answers OK, and a stop request removes it.
        /// </summary>
        private ConcurrentDictionary<String, StorageRedirection> mClientList;
        private ManHandler mHandler;

        public WebAmtRequest(NamedPipe pipe, logs logHandle, ConcurrentDictionary<String, StorageRedirection> clientList, ManHandler handler)
        {
            mPipe = pipe;
            mlog = logHandle;
            mClientList = clientList;
            mHandler = handler;
        }

        public void run()
        {
            string request = mPipe.readstring();
            if (request == null)
            {
                log("read request fail");
                return;
            }
            string[] fields = request.Split('\n');
            // Missing trailing fields read as empty ones.
            Array.Resize(ref fields, Math.Max(fields.Length, 7));
            for (int i = 0; i < fields.Length; i++)
            {
                fields[i] = fields[i] ?? "";
            }
            string ip = fields[1];
            log("request " + fields[0] + " " + ip);

            string ret;
            StorageRedirection session;
            switch (fields[0])
            {
                case "start":
                    // TLS is on only when the fifth field is exactly "1"; "true", "0" or an empty
                    // field all give false.
                    ret = start(ip, fields[2], fields[3], fields[4].CompareTo("1") == 0, fields[5], fields[6]);
                    break;
                case "stop":
                    // The session leaves the list before it is stopped, so it is gone even when
                    // stop reports a failure. An IP with no entry answers UNEXIST.
                    if (mClientList.TryRemove(ip, out session))
                    {
                        ret = session.stop();
                    }
                    else
                    {
                        ret = Program.StorageStatus.UNEXIST.ToString();
                    }
                    break;
                case "query":
                    ret = query(ip).ToString();
                    break;
                default:
                    ret = "UNKNOWN";
                    break;
            }
            log("answer " + fields[0] + " " + ip + " " + ret);
            mPipe.writestring(ret);
        }

        private Program.StorageStatus query(string ip)
        {
            StorageRedirection session;
            if (!mClientList.TryGetValue(ip, out session))
            {
                return Program.StorageStatus.UNEXIST;
            }
            return session.isLive() ? Program.StorageStatus.EXIST_LIFE : Program.StorageStatus.EXIST_DIED;
        }

        private string start(string ip, string account, string password, bool isTls, string iso, string floppy)
        {
            StorageRedirection session;
            Program.StorageStatus status = query(ip);
            if (status == Program.StorageStatus.EXIST_LIFE)
            {
                return status.ToString();
            }
            // TryRemove fails if another request removed the dead session first; then nothing is
            // stopped here and a new session is made anyway.
            if ((status == Program.StorageStatus.EXIST_DIED) && mClientList.TryRemove(ip, out session))
            {
                log("stop died session " + session.getIP() + " " + session.stop());
            }
            session = new StorageRedirection(ip, account, password, isTls, mlog);
            session.setPath(iso, floppy);
            string ret = session.start(isTls);
            if (ret.CompareTo("OK") == 0)
            {
                // Only a session whose start answered exactly "OK" is kept. Any other answer goes
                // back to the client and the session is not stored.
                mClientList[ip] = session;
            }
            return ret;
        }

        public void log(string msg)
        {
            mHandler.log(msg);
        }
    }
}
