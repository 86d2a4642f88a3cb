/*
 * Wraps the AMT web storage area, whose files are addressed by directory, subdirectory and file
 * name. Each public method opens a new connection with connectAmt, makes one WebStorage call and
 * disposes the instance afterwards, and a null connection ends the call early.
 * WebStorageManageabilityException is caught and logged: add and remove return its message,
 * getFile returns an empty string, and getfiles returns the entries gathered before the failure.
 * FileStroage is the plain record that getfiles fills from each file's metadata.
 */
using System;
using System.Collections.Generic;
using AmtGeneralBase;
using LogsSpace;
using Intel.Manageability;
using Intel.Manageability.WebStorage;
using Intel.Manageability.Exceptions;
namespace AmtEventHanlder
{
    class AmtStorage : AmtBase
    {
        public AmtStorage(AmtClient client, logs logHandle) : base(client,logHandle)
        {

        }
        /// <summary>
        /// A value type, so each copy added to a list stands alone; size holds the Size reported in
        /// the file's metadata.
        /// </summary>
        public struct FileStroage
        {
            public string dir;
            public string subdir;
            public string filename;
            public uint size;
        }
        /// <summary>
        /// Returns "OK" or the exception message, and every upload is sent with the content type
        /// fixed to application/octet-stream.
        /// </summary>
        public string add(string dir,string subdir,string filename)
        {
            IAMTInstance amt = connectAmt();
            if (amt == null)
                return "Don't connect to Amt Server";
            string ret = "OK";
            try
            {
                WebStorageFileHeaders fileHeaders = new WebStorageFileHeaders();
                fileHeaders.ContentType = "application/octet-stream";
                amt.WebStorage.UploadFile(dir,subdir,filename, fileHeaders);
            }
            catch (WebStorageManageabilityException e)
            {
                log("Failed to upload a new file to the web storage.\n" + e.Message);
                ret = e.Message;
            }
            amt.Dispose();
            return ret;
        }
        public string getFile(string dir,string subdir,string filename)
        {
            IAMTInstance amt = connectAmt();
            if (amt == null)
                return "";
            string ret = "";
            try
            {
                // The file bytes are returned as Base64 text that the caller must decode. An empty
                // result does not tell a failed read apart from a file with no bytes.
                ret = Convert.ToBase64String(amt.WebStorage.GetFile(dir,subdir,filename));
            }
            catch (WebStorageManageabilityException e)
            {
                log("Failed to upload a new file to the web storage.\n" + e.Message);
            }
            amt.Dispose();
            return ret;
        }
        public List<FileStroage> getfiles()
        {
            List<FileStroage> list = new List<FileStroage>();
            IAMTInstance amt = null;
            // The connection is opened inside the try, so the dispose after the catch runs both on
            // success and after a storage exception thrown while enumerating FileList.
            try
            {
                amt = connectAmt();
                if (amt == null)
                {
                    log("connectAmt fail");
                    return list;
                }
                foreach (WebStorageFileInfo webStorageFileInfo in amt.WebStorage.FileList)
                {
                    // fs is filled field by field, and all four fields must be set before
                    // list.Add, or the compiler rejects the use of an unassigned struct.
                    FileStroage fs;
                    fs.dir = webStorageFileInfo.Directory;
                    fs.subdir = webStorageFileInfo.Subdirectory;
                    fs.filename = webStorageFileInfo.Name;
                    fs.size = webStorageFileInfo.Size;
                    list.Add(fs);
                }
            }
            catch (WebStorageManageabilityException e)
            {
                log("Failed to get the web storage metadata.\n" + e.Message);
            }
            if (amt != null)
                amt.Dispose();
            return list;
        }
        /// <summary>
        /// Returns "OK" or the exception message from DeleteFile; the console line is printed only
        /// after DeleteFile returns without throwing.
        /// </summary>
        public string remove(string dir,string subdir,string filename)
        {
            IAMTInstance amt = connectAmt();
            if (amt == null)
                return "Don't connect to Amt Server";
            string ret = "OK";
            try
            {
                amt.WebStorage.DeleteFile(dir, subdir, filename);
                Console.WriteLine("Succeed to upload file to the AMT");
            }
            catch (WebStorageManageabilityException e)
            {
                log("Failed to upload a new file to the web storage.\n" + e.Message);
                ret = e.Message;
            }
            amt.Dispose();
            return ret;
        }
    }
}
