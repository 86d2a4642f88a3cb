/*
 * Writes timestamped log lines to "<name>.log" under the common application data folder, but only
 * after readLogConfig has set mDebug from the config file. Both constructors read the config,
 * settle the name and then call init, which deletes any earlier log of that name. In shared-handle
 * mode init also opens one writer that stays open until leave closes it. Otherwise log opens,
 * appends to and closes the file on each call. Any write failure clears mDebug, which silences
 * later calls unless readLogConfig runs again.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;

namespace LogsSpace {
	/// <summary>
	/// Logs to "&lt;name&gt;.log" in the shared folder. Nothing is written unless the first line of
	/// briveria.cfg there is exactly "file".
	/// </summary>
	public class logs {
		string mPath;
		bool mDebug;
		string mLogPath;
		string mName= "";
		string Project= "Ralsania\\Log\\RALSANIA";
		StreamWriter mSW = null;
		/// <summary>
		/// When true, one writer opened in init serves every log call; when false, each call opens
		/// and closes its own writer.
		/// </summary>
		Boolean mCreateHandleOne;

		public logs(string name, bool createOne) {		
			readLogConfig();
			mName = name;
			mCreateHandleOne = createOne;
			init();
		}

		public logs() {
			// Frame 1 is the code that called this constructor, giving a name like
			// "ValroTec.Util_MultiLang".
			MethodBase mb = new StackTrace().GetFrame(1).GetMethod();
			mName = mb.DeclaringType.Namespace + "_" + mb.DeclaringType.Name;
			readLogConfig();
			init();
		}

		public void init() {
			mPath = GetTempPath();		
			mLogPath = mPath + mName +".log";
			try {
				// Deleting the old file gives each instance an empty log; if that fails, logging
				// is switched off and no writer is opened.
				if (System.IO.File.Exists(mLogPath))
				{
						System.IO.File.Delete(mLogPath);
				}
			}
			catch (Exception e)
			{
				log("file create fail=" + e.Message);
				mDebug = false;
				return;
			}
			if (mCreateHandleOne)
			{
				mSW = File.AppendText(mLogPath);
				if (mSW == null)
				{
					mDebug = false;
				}
			}	
		}

		/// <summary>
		/// Builds the path one segment at a time. A drive segment like "C:" gets a backslash so
		/// that Path.Combine roots the next segment. A last segment containing a dot is taken as a
		/// file name and is not created. For "C:\A\B\" the trailing empty segment combines back to
		/// "C:\A\B", which already exists. Any exception returns false.
		/// </summary>
		public Boolean CreateDirectoryRecursively(string path)
		{
			try
			{
				string[] pathParts = path.Split('\\');

				for (int i = 0; i < pathParts.Length; i++)
				{
					if (i == 0 && pathParts[i].Contains(":"))
					{
						pathParts[i] = pathParts[i] + "\\";
					}
					else if (i == pathParts.Length - 1 && pathParts[i].Contains("."))
					{
						return true;
					}

					if (i > 0)
					{
						pathParts[i] = Path.Combine(pathParts[i - 1],pathParts[i]);
					}

					if (!Directory.Exists(pathParts[i]))
					{
						Directory.CreateDirectory(pathParts[i]);
					}
				}

				return true;
			}
			catch (Exception ex)
			{
				return false;
			}
		}

		public void readLogConfig() {
			string logConf = GetTempPath() + "briveria.cfg";
			StreamReader sr = null;
			if (!System.IO.File.Exists(logConf)) {
				return;
			}

			try {
				sr = new StreamReader(logConf);

				string line = sr.ReadLine();
				// Only a first line equal to "file" turns logging on; a missing file, other text
				// or a read error leaves mDebug unchanged.
				if (line != null && line.Length > 0 && line.CompareTo("file")==0) {
					mDebug = true;
				}
				return;
			}
			catch (Exception e) {
				return;
			}
			finally {
				if (sr != null) {
					sr.Close();
				}
			}
		}
		public string GetTempPath() {
			// The folder lies under CommonApplicationData, not the user temp folder, and is
			// created on every call, so readLogConfig and init both find it present before
			// touching files.
			string commonPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\";
			commonPath = commonPath + Project + "\\";
			CreateDirectoryRecursively(commonPath);
			if (!commonPath.EndsWith("\\"))
			    commonPath += "\\";

			return commonPath;
		}
		public void leave() {
			if (mSW != null) {
				mSW.Close();
			}
		}
		public void log(string msg) {
			if (!mDebug) {
				return;
			}
			if (mCreateHandleOne)
			{
				try
				{
					// The current culture's general date/time format is followed by the message
					// and a period; Flush pushes the line out at once because the writer stays
					// open.
					string s = string.Format("{0:G}: {1}.", System.DateTime.Now, msg);
					mSW.WriteLine(s);
					mSW.Flush();
				}
				catch (Exception e)
				{
					mDebug = false;
				}
			}
			else {
				StreamWriter sw = null;
				try {
					sw = File.AppendText(mPath + mName + ".log");
					string s = string.Format("{0:G}: {1}.", System.DateTime.Now, msg);
					sw.WriteLine(s);
					return;
				}
				catch (Exception e) {
					mDebug = false;
					return;
				}
				finally {
					if (sw != null) {
						sw.Close();
					}
				}
			}
		}
	}
}
