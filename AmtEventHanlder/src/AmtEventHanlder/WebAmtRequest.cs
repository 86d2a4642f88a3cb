/*
 * Serves one pipe request and writes the result string back on the pipe. The request's
 * newline-separated fields are padded to seven: the first names an AmtMode, and the next three
 * fill the AMT client. Each mode builds a new AmtPet or AmtStorage for this request only, so no
 * AMT state is kept between requests.
 */
using System;
using System.Linq;
using AmtGeneralBase;
using LogsSpace;
using PipeIpc;
namespace AmtEventHanlder
{
    /// <summary>
    /// One pipe request: MODE\nAMT-IP\nACCOUNT\nPASSWORD\n... is read, done through AmtPet or
    /// AmtStorage, and answered with one string.
    /// </summary>
    class WebAmtRequest
    {
        private NamedPipe mPipe;
        private logs mlog;
        private ManHandler mHandler;
        public WebAmtRequest(NamedPipe pipe, logs logHandle, ManHandler handler)
        {
            mPipe = pipe;
            mlog = logHandle;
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
                fields[i] = fields[i] ?? "";
            AmtMode mode = AmtMode.UNKNOWN;
            // Only an exact, case-sensitive enum name is parsed. "pet_add" or a number such as "3"
            // is not among the names, so mode stays UNKNOWN and the answer is "UNKNOWN".
            if (Enum.GetNames(typeof(AmtMode)).Contains(fields[0]))
                mode = (AmtMode)Enum.Parse(typeof(AmtMode), fields[0]);
            log("request " + mode + " " + fields[1]);
            // AmtClient is a value type, so its fields can be set one by one without new.
            AmtClient client;
            client.ip = fields[1];
            client.account = fields[2];
            client.password = fields[3];
            string ret;
            switch (mode)
            {
                case AmtMode.PET_ADD:
                    ret = new AmtPet(client, mlog).reigisterPet(fields[4]);
                    break;
                case AmtMode.PET_REMOVE:
                    ret = new AmtPet(client, mlog).unRegisterPet(fields[4]);
                    break;
                case AmtMode.PET_QUERY:
                    ret = new AmtPet(client, mlog).checkServiceExist(fields[4]);
                    break;
                case AmtMode.STORAGE_ADD:
                    ret = new AmtStorage(client, mlog).add(fields[4], fields[5], fields[6]);
                    break;
                case AmtMode.STORAGE_REMOVE:
                    ret = new AmtStorage(client, mlog).remove(fields[4], fields[5], fields[6]);
                    break;
                case AmtMode.STORAGE_GET:
                    ret = new AmtStorage(client, mlog).getFile(fields[4], fields[5], fields[6]);
                    break;
                case AmtMode.STORAGE_QUERY:
                    // Each file becomes one "dir,subdir,filename,size" line, and the lines are
                    // joined by newlines; an empty file list answers "".
                    ret = string.Join("\n", new AmtStorage(client, mlog).getfiles().Select(f => f.dir + "," + f.subdir + "," + f.filename + "," + f.size));
                    break;
                default:
                    ret = "UNKNOWN";
                    break;
            }
            log("answer " + mode + " " + ret);
            mPipe.writestring(ret);
        }
        public void log(string msg)
        {
            mHandler.log(msg);
        }
    }
}
