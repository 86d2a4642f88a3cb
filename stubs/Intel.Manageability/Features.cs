// Stand-in for the AMT features that 001 and 002 use: PET event subscriptions, web storage, the
// alarm clock and IDE redirection. State lives in the shared device instance of each host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Events;
using Intel.Manageability.WebStorage;
using Intel.Manageability.AlarmClock;
using Intel.Manageability.Redirection;

namespace Intel.Manageability.Events
{
    public class Filter
    {
        private readonly byte[] mValues;

        public Filter(byte v1, byte v2, byte v3, byte v4, byte v5, byte v6, byte v7, byte v8, byte v9, byte v10)
        {
            mValues = new[] { v1, v2, v3, v4, v5, v6, v7, v8, v9, v10 };
        }
    }

    public class PETSubscription
    {
        public string ListenerAddress { get; }
        public Filter Filter { get; }

        public PETSubscription(string listenerAddress, Filter filter, string policyName)
        {
            ListenerAddress = listenerAddress;
            Filter = filter;
        }
    }

    public class PETEventsApi
    {
        private readonly List<PETSubscription> mSubscriptions = new List<PETSubscription>();

        public void Subscribe(PETSubscription subscription)
        {
            lock (mSubscriptions)
                mSubscriptions.Add(subscription);
        }

        public void UnSubscribe(PETSubscription subscription)
        {
            lock (mSubscriptions)
                mSubscriptions.RemoveAll(s => s.ListenerAddress == subscription.ListenerAddress);
        }

        public IEnumerable<PETSubscription> EnumerateSubscriptions()
        {
            lock (mSubscriptions)
                return mSubscriptions.ToList();
        }
    }
}

namespace Intel.Manageability
{
    public class EventsApi
    {
        public PETEventsApi PETEvents { get; } = new PETEventsApi();
    }

    public class WebStorageApi
    {
        private readonly List<KeyValuePair<WebStorageFileInfo, byte[]>> mFiles = new List<KeyValuePair<WebStorageFileInfo, byte[]>>();

        public void UploadFile(string directory, string subdirectory, string localFile, WebStorageFileHeaders headers)
        {
            if (!File.Exists(localFile))
                throw new WebStorageManageabilityException("File not found: " + localFile);
            byte[] content = File.ReadAllBytes(localFile);
            string name = Path.GetFileName(localFile);
            lock (mFiles)
            {
                mFiles.RemoveAll(f => f.Key.Is(directory, subdirectory, name));
                mFiles.Add(new KeyValuePair<WebStorageFileInfo, byte[]>(new WebStorageFileInfo(directory, subdirectory, name, (uint)content.Length), content));
            }
        }

        public byte[] GetFile(string directory, string subdirectory, string name)
        {
            lock (mFiles)
                return Find(directory, subdirectory, name).Value;
        }

        public void DeleteFile(string directory, string subdirectory, string name)
        {
            lock (mFiles)
                mFiles.Remove(Find(directory, subdirectory, name));
        }

        public IEnumerable<WebStorageFileInfo> FileList
        {
            get
            {
                lock (mFiles)
                    return mFiles.Select(f => f.Key).ToList();
            }
        }

        private KeyValuePair<WebStorageFileInfo, byte[]> Find(string directory, string subdirectory, string name)
        {
            foreach (KeyValuePair<WebStorageFileInfo, byte[]> file in mFiles)
                if (file.Key.Is(directory, subdirectory, name))
                    return file;
            throw new WebStorageManageabilityException("File " + directory + "/" + subdirectory + "/" + name + " is not in the web storage.");
        }
    }

    public class AlarmClockApi
    {
        /// <summary>
        /// The device has no alarm set.
        /// </summary>
        public AlarmClockList GetAllAlarmsSettings()
        {
            // This stub always returns an empty list, while the real API reads the alarms set on
            // the device.
            return new AlarmClockList();
        }
    }

    public class RedirectionIDERApi : IDisposable
    {
        private IDERStatistics mStatistics;

        public IDERState CurrentSessionState { get; private set; } = IDERState.StateNotInitialized;
        public event EventHandler<IDEREventArgs> OnStatusChange;
        public event EventHandler OnUserConsentRequired;

        /// <summary>
        /// This stub does nothing, where the real API turns the device's IDE redirection interface
        /// on or off.
        /// </summary>
        public void SetInterfaceState(bool enable)
        {
        }

        /// <summary>
        /// This stub only checks that both files exist and marks the session connected, while the
        /// real API opens a redirection session to the device.
        /// </summary>
        public void StartIDER(string isoPath, string floppyPath)
        {
            foreach (string path in new[] { isoPath, floppyPath })
            {
                if (!File.Exists(path))
                    throw new ManageabilityException("Failed to open " + path);
            }
            mStatistics = new IDERStatistics();
            SetState(IDERState.StateConnected);
        }

        public void StopIDER()
        {
            if (CurrentSessionState != IDERState.StateConnected)
                throw new ManageabilityException("No IDER session is open.");
            SetState(IDERState.StateDisconnected);
        }

        public IDERStatistics GetStatistics()
        {
            if (mStatistics == null)
                throw new ManageabilityException("No IDER session was opened.");
            return mStatistics;
        }

        public void Dispose()
        {
            OnStatusChange = null;
            OnUserConsentRequired = null;
        }

        private void SetState(IDERState state)
        {
            CurrentSessionState = state;
            OnStatusChange?.Invoke(this, new IDEREventArgs(state));
        }
    }
}

namespace Intel.Manageability.WebStorage
{
    public class WebStorageFileHeaders
    {
        public string ContentType { get; set; }
    }

    public class WebStorageFileInfo
    {
        public string Directory { get; }
        public string Subdirectory { get; }
        public string Name { get; }
        public uint Size { get; }

        public WebStorageFileInfo(string directory, string subdirectory, string name, uint size)
        {
            Directory = directory;
            Subdirectory = subdirectory;
            Name = name;
            Size = size;
        }

        internal bool Is(string directory, string subdirectory, string name)
        {
            return Directory == directory && Subdirectory == subdirectory && Name == name;
        }
    }
}

namespace Intel.Manageability.AlarmClock
{
    public enum DeleteOptions
    {
        AutoDeleteOnCompletion,
        ManualDelete
    }

    public class OptionalAlarm
    {
        public string AlarmName { get; set; }
        public DateTime StartTime { get; set; }
        public TimeSpan Interval { get; set; }
        public DeleteOptions DeleteOption { get; set; }
    }

    public class AlarmClockList
    {
        public DateTime? DefaultAlarm { get; set; }
        public List<OptionalAlarm> OptionalAlarms { get; } = new List<OptionalAlarm>();
    }
}

namespace Intel.Manageability.Redirection
{
    public enum IDERState
    {
        StateNotInitialized,
        StateConnected,
        StateDisconnected
    }

    public class IDEREventArgs : EventArgs
    {
        public IDERState State { get; }

        public IDEREventArgs(IDERState state)
        {
            State = state;
        }
    }

    public class IDERStatistics
    {
    }
}
