// Stand-in for MSMQ: a queue provider for Mono's own System.Messaging. Mono 6.8's
// MessagingProviderLocator loads only its default provider, by assembly and type name, so this
// provider is built under that name (Mono.Messaging.RabbitMQ); it has nothing to do with RabbitMQ.
// It is found in the program's own folder. Each queue is a folder of message files under the folder named by FILEQUEUE_DIR. Send writes a
// new file (oldest first by name); Receive claims the oldest by an atomic rename; Commit deletes
// what a transaction claimed and Abort renames it back, so it is received again. Members that the
// service never calls throw NotSupportedException.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Mono.Messaging;

namespace Mono.Messaging.RabbitMQ
{
    public class RabbitMQMessagingProvider : IMessagingProvider
    {
        public bool Exists(QueueReference qRef) { return Directory.Exists(FileMessageQueue.Folder(qRef)); }
        /// <summary>
        /// The transactional flag is ignored; every queue is the same kind of folder and accepts
        /// both transactional and plain calls.
        /// </summary>
        public IMessageQueue CreateMessageQueue(QueueReference qRef, bool transactional) { return new FileMessageQueue(qRef); }
        public IMessageQueue GetMessageQueue(QueueReference qRef) { return new FileMessageQueue(qRef); }
        public IMessage CreateMessage() { return new MessageBase(); }
        public IMessageQueueTransaction CreateMessageQueueTransaction() { return new FileQueueTransaction(); }
        public void DeleteQueue(QueueReference qRef) { throw new NotSupportedException(); }
        public IMessageQueue[] GetPublicQueues() { throw new NotSupportedException(); }
    }

    public class FileQueueTransaction : IMessageQueueTransaction
    {
        /// <summary>Claimed file name to the name it had in the queue.</summary>
        internal readonly Dictionary<string, string> Claimed = new Dictionary<string, string>();
        public MessageQueueTransactionStatus Status { get; private set; }

        public void Begin() { Status = MessageQueueTransactionStatus.Pending; }

        public void Commit()
        {
            foreach (string claimed in Claimed.Keys) File.Delete(claimed);
            Claimed.Clear();
            Status = MessageQueueTransactionStatus.Committed;
        }

        public void Abort()
        {
            foreach (KeyValuePair<string, string> c in Claimed) File.Move(c.Key, c.Value);
            Claimed.Clear();
            Status = MessageQueueTransactionStatus.Aborted;
        }

        public void Dispose() { }
    }

    public class FileMessageQueue : IMessageQueue
    {
        public FileMessageQueue(QueueReference qRef)
        {
            QRef = qRef;
            Directory.CreateDirectory(Folder(qRef));
        }

        internal static string Folder(QueueReference qRef)
        {
            string root = Environment.GetEnvironmentVariable("FILEQUEUE_DIR");
            return Path.Combine(string.IsNullOrEmpty(root) ? "queues" : root, qRef.Queue.Replace('\\', '_').Replace('$', '_').ToLower());
        }

        public QueueReference QRef { get; set; }
        public bool Transactional { get { throw No(); } }
        public void Close() { }

        public void Send(IMessage message)
        {
            string name = Path.Combine(Folder(QRef), DateTime.UtcNow.Ticks.ToString("D20") + "-" + Guid.NewGuid().ToString("N"));
            using (BinaryWriter w = new BinaryWriter(File.Create(name + ".tmp")))
            {
                w.Write(message.Label ?? string.Empty);
                message.BodyStream.Position = 0;
                message.BodyStream.CopyTo(w.BaseStream);
            }
            File.Move(name + ".tmp", name + ".msg");
        }

        /// <summary>
        /// The transaction is ignored, so Receive can take the message at once, whereas MSMQ makes
        /// a message sent inside a transaction available only when that transaction commits.
        /// </summary>
        public void Send(IMessage message, IMessageQueueTransaction transaction) { Send(message); }
        public void Send(IMessage message, MessageQueueTransactionType transactionType) { Send(message); }

        public IMessage Receive(TimeSpan timeout, IMessageQueueTransaction transaction)
        {
            FileQueueTransaction tx = (FileQueueTransaction)transaction;
            DateTime until = DateTime.UtcNow + timeout;
            do
            {
                string[] files = Directory.GetFiles(Folder(QRef), "*.msg");
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string file in files)
                {
                    string claimed = file + "." + Guid.NewGuid().ToString("N");
                    try { File.Move(file, claimed); }
                    catch (IOException) { continue; }
                    tx.Claimed[claimed] = file;
                    // Only the label and body are stored and read back; every other message
                    // property that MSMQ would carry is lost.
                    MessageBase m = new MessageBase();
                    using (BinaryReader r = new BinaryReader(File.OpenRead(claimed)))
                    {
                        m.Label = r.ReadString();
                        MemoryStream body = new MemoryStream();
                        r.BaseStream.CopyTo(body);
                        body.Position = 0;
                        m.BodyStream = body;
                    }
                    return m;
                }
                Thread.Sleep(50);
            } while (DateTime.UtcNow < until);
            throw new MonoMessagingException("Timeout for the requested operation has expired.");
        }

        static NotSupportedException No() { return new NotSupportedException(); }
        public bool Authenticate { get { throw No(); } set { throw No(); } }
        public short BasePriority { get { throw No(); } set { throw No(); } }
        public bool CanRead { get { throw No(); } }
        public bool CanWrite { get { throw No(); } }
        public Guid Category { get { throw No(); } set { throw No(); } }
        public DateTime CreateTime { get { throw No(); } }
        public bool DenySharedReceive { get { throw No(); } set { throw No(); } }
        public EncryptionRequired EncryptionRequired { get { throw No(); } set { throw No(); } }
        public Guid Id { get { throw No(); } }
        public DateTime LastModifyTime { get { throw No(); } }
        public long MaximumJournalSize { get { throw No(); } set { throw No(); } }
        public long MaximumQueueSize { get { throw No(); } set { throw No(); } }
        public IntPtr ReadHandle { get { throw No(); } }
        public ISynchronizeInvoke SynchronizingObject { get { throw No(); } set { throw No(); } }
        public bool UseJournalQueue { get { throw No(); } set { throw No(); } }
        public IntPtr WriteHandle { get { throw No(); } }
        public void Purge() { throw No(); }
        public IMessage Peek() { throw No(); }
        public IMessage Peek(TimeSpan timeout) { throw No(); }
        public IMessage PeekById(string id) { throw No(); }
        public IMessage PeekById(string id, TimeSpan timeout) { throw No(); }
        public IMessage PeekByCorrelationId(string id) { throw No(); }
        public IMessage PeekByCorrelationId(string id, TimeSpan timeout) { throw No(); }
        public IMessage Receive() { throw No(); }
        public IMessage Receive(TimeSpan timeout) { throw No(); }
        public IMessage Receive(IMessageQueueTransaction transaction) { throw No(); }
        public IMessage Receive(MessageQueueTransactionType transactionType) { throw No(); }
        public IMessage Receive(TimeSpan timeout, MessageQueueTransactionType transactionType) { throw No(); }
        public IMessage ReceiveById(string id) { throw No(); }
        public IMessage ReceiveById(string id, TimeSpan timeout) { throw No(); }
        public IMessage ReceiveById(string id, IMessageQueueTransaction transaction) { throw No(); }
        public IMessage ReceiveById(string id, MessageQueueTransactionType transactionType) { throw No(); }
        public IMessage ReceiveById(string id, TimeSpan timeout, IMessageQueueTransaction transaction) { throw No(); }
        public IMessage ReceiveById(string id, TimeSpan timeout, MessageQueueTransactionType transactionType) { throw No(); }
        public IMessage ReceiveByCorrelationId(string id) { throw No(); }
        public IMessage ReceiveByCorrelationId(string id, TimeSpan timeout) { throw No(); }
        public IMessage ReceiveByCorrelationId(string id, IMessageQueueTransaction transaction) { throw No(); }
        public IMessage ReceiveByCorrelationId(string id, MessageQueueTransactionType transactionType) { throw No(); }
        public IMessage ReceiveByCorrelationId(string id, TimeSpan timeout, IMessageQueueTransaction transaction) { throw No(); }
        public IMessage ReceiveByCorrelationId(string id, TimeSpan timeout, MessageQueueTransactionType transactionType) { throw No(); }
        public IAsyncResult BeginPeek() { throw No(); }
        public IAsyncResult BeginPeek(TimeSpan timeout) { throw No(); }
        public IAsyncResult BeginPeek(TimeSpan timeout, object stateObject) { throw No(); }
        public IAsyncResult BeginPeek(TimeSpan timeout, object stateObject, AsyncCallback callback) { throw No(); }
        public IMessage EndPeek(IAsyncResult asyncResult) { throw No(); }
        public IAsyncResult BeginReceive() { throw No(); }
        public IAsyncResult BeginReceive(TimeSpan timeout) { throw No(); }
        public IAsyncResult BeginReceive(TimeSpan timeout, object stateObject) { throw No(); }
        public IAsyncResult BeginReceive(TimeSpan timeout, object stateObject, AsyncCallback callback) { throw No(); }
        public IMessage EndReceive(IAsyncResult asyncResult) { throw No(); }
        public IMessageEnumerator GetMessageEnumerator() { throw No(); }
        // System.Messaging subscribes to both events; they never fire here.
        public event CompletedEventHandler PeekCompleted { add { } remove { } }
        public event CompletedEventHandler ReceiveCompleted { add { } remove { } }
        public void SendReceiveCompleted(IAsyncResult result) { throw No(); }
        public void SendPeekCompleted(IAsyncResult result) { throw No(); }
    }
}
