/*
 * Reads and writes typed values over a connected pipe stream, with an optional OK handshake. Every
 * read goes through handleRead into one buffer sized at construction. The typed reader then
 * decodes the first mReadCount bytes as ANSI, UTF-8 or ASCII text, a four-byte integer or one
 * byte. Every write goes through write. On request, a reader replies "OK" after a successful read,
 * and a writer waits for that "OK" before reporting success, so the two ends take turns.
 */
using LogsSpace;
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;


namespace PipeIpc
{
    class NamedPipe
    {
        protected PipeStream mPtream;
        protected int mBufferSize;
        /// <summary>
        /// A string read returns at most this many bytes; a longer message is picked up by later
        /// reads.
        /// </summary>
        private byte[] mBuffer;
        private int mReadCount;
        private logs mlogs;

        public NamedPipe(PipeStream server, int size)
        {
            mPtream = server;
            mBufferSize = size;
            mBuffer = new byte[mBufferSize];
            mReadCount = 0;
        }

        public void setlogs(logs log)
        {
            mlogs = log;
        }

        public string readstring(bool isSendOK = false)
        {
            if (handleRead(isSendOK) == -1)
            {
                return null;
            }

            // Encoding.Default must match the encoding the other end used with writestring.
            return Encoding.Default.GetString(mBuffer, 0, mReadCount);
        }

        public string readUtf8string(bool isSendOK = false)
        {
            if (handleRead(isSendOK) == -1)
            {
                return null;
            }

            return Encoding.UTF8.GetString(mBuffer, 0, mReadCount);
        }


        public string readASCIIstring(bool isSendOK = false)
        {
            if (handleRead(isSendOK) == -1)
            {
                return null;
            }
            return Encoding.ASCII.GetString(mBuffer, 0, mReadCount);
        }

        public int? readint(bool isSendOK = false)
        {
            if (handleRead(isSendOK, 4) == -1)
            {
                return null;
            }
            // BitConverter uses machine byte order, matching writeint on a machine of the same
            // byte order.
            return BitConverter.ToInt32(mBuffer, 0);
        }

        public byte? readbyte(bool isSendOK = false)
        {
            if (handleRead(isSendOK, 1) == -1)
            {
                return null;
            }
            return mBuffer[0];
        }

        //--------------------------------------------

        private int handleRead(bool sendOK, int buffersize = 0)
        {
            mReadCount = 0;
            try
            {

                // A buffersize of 0 means a string read: one Read of up to the whole buffer,
                // returning whatever arrived.
                int size = buffersize == 0 ? mBufferSize : buffersize;

                mReadCount = mPtream.Read(mBuffer, 0, size);
                // A fixed-size read, such as the 4 bytes of an int, goes on until it has them all.
                while (buffersize != 0 && mReadCount > 0 && mReadCount < size)
                {
                    int more = mPtream.Read(mBuffer, mReadCount, size - mReadCount);
                    // A zero-byte Read partway through a fixed-size value resets the count, so 2
                    // of 4 bytes followed by end of stream gives -1.
                    mReadCount = more == 0 ? 0 : mReadCount + more;
                }
                // Zero bytes means the other end closed, which is reported as -1 just like an
                // exception.
                if (mReadCount == 0)
                {
                    mReadCount = -1;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
                mReadCount = -1;
                return -1;
            }

            if (sendOK)
            {
                // The OK is sent only after a successful read, using Encoding.Default, which is
                // the same encoding write uses to check for it.
                if (!writestring("OK"))
                {
                    Trace.WriteLine("send ok fail");
                    return -1;
                }
            }

            return mReadCount;
        }

        //------------------------------------

        public bool writeUtf8string(string value, bool isReadOK)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            return write(bytes, isReadOK);
        }

        private bool write(byte[]bytes,bool isReadOK)
        {
            try
            {
                mPtream.Write(bytes, 0, bytes.Length);
                mPtream.Flush();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
                return false;
            }

            if (isReadOK)
            {
                // Expects the peer's whole reply, exactly "OK", to arrive in a single read.
                string exceptOk = readstring();
                if ((exceptOk == null) || (exceptOk.CompareTo("OK") != 0))
                {
                    return false;
                }

            }
            return true;
        }

        public bool writestring(string value, bool isReadOK = false)
        {
            byte[] bytes = Encoding.Default.GetBytes(value);
            return write(bytes, isReadOK);
        }

        public bool writeASCIIstring(string value, bool isReadOK = false)
        {
   
            byte[] bytes = Encoding.ASCII.GetBytes(value);

            return write(bytes, isReadOK);
        }

        public bool writeint(int value, bool isReadOK = false)
        {
            byte[] bytes = System.BitConverter.GetBytes(value);

            return write(bytes, isReadOK);

        }

        public void close()
        {
            // The stream is owned by this object once PipeServer hands it over; closing it ends
            // the connection.
            mPtream.Close();
        }
        public void log(string msg)
        {
            Trace.WriteLine(msg);
            if (mlogs != null)
                mlogs.log(msg);
        }
    }
}
