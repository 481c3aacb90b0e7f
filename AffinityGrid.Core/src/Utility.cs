#region
using System;
using Microsoft.Samples.ServiceHosting.StorageClient;
#endregion

namespace AffinityGrid.Core
{
    public static class Utility
    {
        public static readonly RetryPolicy RetryPolicy = RetryPolicies.RetryN(3, TimeSpan.FromSeconds(1));
        public static TraceLevel TraceLevel = TraceLevel.Error;

        public const char DELIMITER = ':';

        internal const string MSG_HEADER_WORK = "work";
        internal const string MSG_HEADER_WORKER = "worker";
        internal const string MSG_HEADER_WORKER_PING = "workerping";
        internal const string MSG_HEADER_STOP_WORK = "stop";
        internal const string MSG_HEADER_STOP_ALL_WORK = "stopall";
        internal const string MSG_HEADER_CONFIRM_WORKER = "confirm";
        internal const string MSG_HEADER_BROADCAST = "broadcast";
        internal const string MSG_HEADER_DIAGNOSTICS = "diagnostics";
        internal const string MSG_HEADER_REBIND = "rebind";
        internal const string MSG_HEADER_REBOUND = "rebound";

        internal const string WORKER_QUEUE_MARKER = "-worker-";
        internal const string DISPATCHER_QUEUE_MARKER = "-dispatcher";
        internal const string DIAGNOSTICS_QUEUE_MARKER = "-diagnostics";
        internal const string DISPATCHER_WORKER_QUEUE_MARKER = "-disp-worker";

        public static string DispatcherQueueName(string group)
        {
            return string.Format("{0}{1}", group, DISPATCHER_QUEUE_MARKER);
        }

        internal static string DiagnosticsQueueName(string group)
        {
            return string.Format("{0}{1}", group, DIAGNOSTICS_QUEUE_MARKER);
        }

        internal static string DispatcherWorkerQueueName(string group)
        {
            return string.Format("{0}{1}", group, DISPATCHER_WORKER_QUEUE_MARKER);
        }

        internal static string WorkerQueueName(string group, string workerId)
        {
            return string.Format("{0}{1}{2}", group, WORKER_QUEUE_MARKER, workerId);
        }

        internal static string WorkerQueuePrefix(string group)
        {
            return string.Format("{0}{1}", group, WORKER_QUEUE_MARKER);
        }

        internal static string GetIdFromQname(string qName)
        {
            var idx = qName.IndexOf(WORKER_QUEUE_MARKER);
            if (idx < 0)
                throw new Exception("Unable to parse queue name to retrieve worker id");
            var workerId = qName.Substring(idx + WORKER_QUEUE_MARKER.Length);
            return workerId;
        }

        public static string CreateWorkMessage(string type, string data)
        {
            string format = "{0}{1}{2}{3}{4}";
            return string.Format(format, MSG_HEADER_WORK, DELIMITER, type, DELIMITER, data);
        }

        public static string CreateBroadcastMessage(string data)
        {
            string format = "{0}{1}{2}";
            return string.Format(format, MSG_HEADER_BROADCAST, DELIMITER, data);
        }

        public static string CreateStopWorkMessage(string type)
        {
            string format = "{0}{1}{2}{1}";
            return string.Format(format, MSG_HEADER_STOP_WORK, DELIMITER, type);
        }

        public static string CreateDiagnosticsMessage()
        {
            string format = "{0}{1}";
            return string.Format(format, MSG_HEADER_DIAGNOSTICS, DELIMITER);
        }

        internal static string CreateConfirmMessage(string workerId, string instanceGuid)
        {
            string format = "{0}{1}{2}{3}{4}";
            return string.Format(format, MSG_HEADER_CONFIRM_WORKER, DELIMITER, workerId, DELIMITER, instanceGuid);
        }

        internal static string CreateWorkerNotification(string workerId)
        {
            return string.Format("{0}{1}{2}", MSG_HEADER_WORKER, DELIMITER, workerId);
        }

        internal static string CreateWorkerPing(string workerId, string instanceId)
        {
            string format = "{0}{1}{2}{3}{4}";
            return string.Format(format, MSG_HEADER_WORKER_PING, DELIMITER, workerId, DELIMITER, instanceId);
        }

        internal static string CreateStopAllWorkMessage()
        {
            string format = "{0}{1}";
            return string.Format(format, MSG_HEADER_STOP_ALL_WORK, DELIMITER);
        }

        internal static string CreateRebindMessage(string workerId, string instanceId)
        {
            string format = "{0}{1}{2}{3}{4}";
            return string.Format(format, MSG_HEADER_REBIND, DELIMITER, workerId, DELIMITER, instanceId);
        }

        internal static string CreateReboundMessage(string workerId, string instanceId)
        {
            string format = "{0}{1}{2}{3}{4}";
            return string.Format(format, MSG_HEADER_REBOUND, DELIMITER, workerId, DELIMITER, instanceId);
        }

        internal static string ParseHeader(string msgString, out string dataString)
        {
            string header = null;
            dataString = null;

            var idx = msgString.IndexOf(DELIMITER);
            if (idx > 0)
            {
                header = msgString.Substring(0, idx);
                dataString = msgString.Substring(idx + 1);
            }
            else
            {
                throw new Exception("Unable to parse message");
            }
            return header;
        }

        internal static string GetWorkType(string msgString)
        {
            string workType = null;

            var idx = msgString.IndexOf(DELIMITER);
            if (idx >= 0)
            {
                workType = msgString.Substring(0, idx);
            }
            else
            {
                throw new Exception("Unable to parse Work message");
            }
            return workType;
        }

        internal static void ParseWorkMessage(string msgString, out string type, out string data)
        {
            type = data = null;

            var idx = msgString.IndexOf(DELIMITER);
            if (idx >= 0)
            {
                type = msgString.Substring(0, idx);
            }
            else
            {
                throw new Exception("Unable to parse Work message");
            }

            data = msgString.Substring(idx + 1);
        }

        internal static void ParseWorkerAndInstanceId(string msgString, out string workerId, out string instanceGuid)
        {
            workerId = instanceGuid = null;

            var idx = msgString.IndexOf(DELIMITER);
            if (idx >= 0)
            {
                workerId = msgString.Substring(0, idx);
            }
            else
            {
                throw new Exception("Unable to parse workerId and instanceId");
            }

            instanceGuid = msgString.Substring(idx + 1);
        }

        public static void Log(TraceLevel traceLevel, Func<object> dlg)
        {
#if !NO_EXCEPTION
            try
            {
#endif
                if (TraceLevel >= traceLevel)
                {
                    object arg = dlg();
                    System.Diagnostics.Trace.WriteLine(arg);
                }
                    
#if !NO_EXCEPTION
            }
            catch
            { }
#endif
        }
    }
}
