/*
 * Static helpers shared by the other components: they build a timestamped file path under the
 * common application data folder, give the running executable's path and folder, and create an
 * empty file. The log call always writes to Trace, and also writes to a shared logs instance once
 * setlog has run.
 */
using LogsSpace;
using System;
using System.Diagnostics;
using System.IO;


namespace GeneralComponent
{
    class Util
    {
        private static logs mlog;
        public static void setlog(logs logs)
        {
            mlog = logs;
        }

        public static string getTempData(string ext)
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\ASUS\temp\file";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            // ToFileTime counts 100-nanosecond ticks, so calls within the same tick give the same
            // name. The file itself is not created here.
            string name = DateTime.Now.ToFileTime().ToString();



            path = path + @"\" + name + "." + ext;

            return path;
        }

        public static string getProcessPath()
        {
            return Process.GetCurrentProcess().MainModule.FileName;
        }

        
        /// <summary>
        /// Returns true only when it created the file. An existing file or a failure gives false.
        /// </summary>
        public static bool createEmptyFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    File.Create(path).Close();
                    return true;

                }
            }
            catch(Exception e)
            {
                Util.log(e.Message);
            }
            
            return false;
        }



        /**
         * 打印log
         * @param msg
         */
        public static void log(string msg)
        {
            Trace.WriteLine(msg);
            if(mlog != null)
            {
                mlog.log(msg);
            }
        }

        public static string getProcessDir()
        {
            return Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
        }
    }
}
