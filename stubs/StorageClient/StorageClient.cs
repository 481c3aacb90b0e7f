// Stand-in for the storage client library the project was written against
// (Microsoft.Samples.ServiceHosting.StorageClient), which no registry serves. It holds only the
// members the project calls and hands the real work on to the NuGet package Azure.Storage.Queues.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Azure.Core;
using Azure.Storage;
using Azure.Storage.Queues;
using Azure.Storage.Queues.Models;

namespace Microsoft.Samples.ServiceHosting.StorageClient
{
    public class StorageAccountInfo
    {
        internal Uri QueueServiceUri { get; private set; }
        internal StorageSharedKeyCredential Credential { get; private set; }

        public StorageAccountInfo(Uri baseUri, bool? usePathStyleUris, string accountName, string base64Key)
        {
            // Path-style: the account is the first path segment; otherwise it leads the host name.
            QueueServiceUri = usePathStyleUris == true
                ? new Uri(baseUri, accountName)
                : new UriBuilder(baseUri) { Host = accountName + "." + baseUri.Host }.Uri;
            Credential = new StorageSharedKeyCredential(accountName, base64Key);
        }
    }

    /// <summary>
    /// How often a failed storage call is tried again, and the pause between tries.
    /// </summary>
    public class RetryPolicy
    {
        internal int Count { get; private set; }
        internal TimeSpan Interval { get; private set; }

        internal RetryPolicy(int count, TimeSpan interval)
        {
            Count = count;
            Interval = interval;
        }
    }

    public static class RetryPolicies
    {
        public static RetryPolicy RetryN(int count, TimeSpan interval)
        {
            return new RetryPolicy(count, interval);
        }
    }

    public class QueueStorage
    {
        StorageAccountInfo _account;
        RetryPolicy _retryPolicy;
        QueueServiceClient _client;

        /// <summary>
        /// Setting it builds the client that all later calls through this storage and its queues use.
        /// </summary>
        public RetryPolicy RetryPolicy
        {
            get { return _retryPolicy; }
            set
            {
                // The retries are the client's own, set from this policy.
                var options = new QueueClientOptions();
                options.Retry.Mode = RetryMode.Fixed;
                options.Retry.MaxRetries = value == null ? 0 : value.Count;
                options.Retry.Delay = value == null ? TimeSpan.Zero : value.Interval;
                _client = new QueueServiceClient(_account.QueueServiceUri, _account.Credential, options);
                _retryPolicy = value;
            }
        }

        QueueStorage(StorageAccountInfo account)
        {
            _account = account;
            RetryPolicy = null;
        }

        public static QueueStorage Create(StorageAccountInfo account)
        {
            return new QueueStorage(account);
        }

        internal QueueServiceClient Client()
        {
            return _client;
        }

        public IEnumerable<MessageQueue> ListQueues(string prefix)
        {
            return Client().GetQueues(prefix: prefix).Select(q => GetQueue(q.Name)).ToList();
        }

        public MessageQueue GetQueue(string name)
        {
            return new MessageQueue(this, name);
        }
    }

    public class Message
    {
        string _content;
        internal string Id { get; private set; }
        internal string PopReceipt { get; private set; }

        public Message(string content)
        {
            _content = content;
        }

        internal Message(QueueMessage received)
        {
            _content = received.Body.ToString();
            Id = received.MessageId;
            PopReceipt = received.PopReceipt;
        }

        public string ContentAsString()
        {
            return _content;
        }
    }

    public class MessageReceivedEventArgs : EventArgs
    {
        public Message Message { get; private set; }

        internal MessageReceivedEventArgs(Message message)
        {
            Message = message;
        }
    }

    public delegate void MessageReceivedEventHandler(object sender, MessageReceivedEventArgs e);

    public class MessageQueue
    {
        QueueStorage _storage;
        readonly object _receiveLock = new object();
        Timer _pollTimer;
        int _generation;

        public string Name { get; private set; }

        /// <summary>
        /// Milliseconds between two reads of the queue while receiving.
        /// </summary>
        public int PollInterval { get; set; }

        public event MessageReceivedEventHandler MessageReceived;

        internal MessageQueue(QueueStorage storage, string name)
        {
            _storage = storage;
            Name = name;
            PollInterval = 1000;
        }

        QueueClient Client()
        {
            return _storage.Client().GetQueueClient(Name);
        }

        public void CreateQueue()
        {
            Client().CreateIfNotExists();
        }

        public void DeleteQueue()
        {
            Client().DeleteIfExists();
        }

        public bool DoesQueueExist()
        {
            return Client().Exists().Value;
        }

        public bool PutMessage(Message message)
        {
            Client().SendMessage(message.ContentAsString());
            return true;
        }

        public void DeleteMessage(Message message)
        {
            Client().DeleteMessage(message.Id, message.PopReceipt);
        }

        /// <summary>
        /// The first read comes one PollInterval after the start, then one every PollInterval.
        /// </summary>
        public void StartReceiving()
        {
            lock (_receiveLock)
            {
                if (_pollTimer == null)
                {
                    _pollTimer = new Timer(Poll, ++_generation, PollInterval, Timeout.Infinite);
                }
            }
        }

        public void StopReceiving()
        {
            // Taken under the lock a poll holds, so no event is raised once this returns.
            lock (_receiveLock)
            {
                _generation++;
                if (_pollTimer != null)
                {
                    _pollTimer.Dispose();
                    _pollTimer = null;
                }
            }
        }

        void Poll(object generation)
        {
            lock (_receiveLock)
            {
                if ((int)generation != _generation)
                {
                    return;
                }
                try
                {
                    // A message not deleted by the handler shows again after the visibility timeout.
                    QueueMessage received = Client().ReceiveMessage().Value;
                    if (received != null && MessageReceived != null)
                    {
                        MessageReceived(this, new MessageReceivedEventArgs(new Message(received)));
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("Poll of queue " + Name + " failed: " + ex.Message);
                }
                finally
                {
                    if ((int)generation == _generation)
                    {
                        _pollTimer.Change(PollInterval, Timeout.Infinite);
                    }
                }
            }
        }
    }
}
