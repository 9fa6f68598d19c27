namespace PelriRia.SharePoint.Statistics.Info
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Threading;
    using System.Xml.Serialization;
    using PelriRia.SharePoint.Statistics.Administration;

    /// <summary>
    /// The package being built on this thread, and the queue from which one sender thread posts
    /// the packages, in order, as XML to the statistics service. The sender is a foreground
    /// thread, so the process does not end while the queue holds packages.
    /// </summary>
    public class MLThreadContext
    {
        [ThreadStatic]
        private static MLThreadContext current;

        private static Queue<MLInfoRoot> sendQueue = new Queue<MLInfoRoot>();
        private static Thread sender;
        private static XmlSerializer serializer = new XmlSerializer(typeof(MLInfoRoot));

        public static MLThreadContext Current
        {
            get
            {
                if (current == null)
                {
                    current = new MLThreadContext();
                }
                return current;
            }
        }

        public MLInfoRoot InfoRoot { get; private set; }

        public static void ResetContext()
        {
            Current.InfoRoot = new MLInfoRoot();
        }

        public void QueueSendInformation()
        {
            lock (sendQueue)
            {
                sendQueue.Enqueue(InfoRoot);
                if (sender == null)
                {
                    sender = new Thread(SendQueued);
                    sender.Start();
                }
            }
        }

        /// <summary>
        /// Returns once every queued package has been delivered or has failed.
        /// </summary>
        public static void WaitForSending()
        {
            lock (sendQueue)
            {
                while (sender != null)
                {
                    Monitor.Wait(sendQueue);
                }
            }
        }

        private static void SendQueued()
        {
            while (true)
            {
                MLInfoRoot infoRoot;
                lock (sendQueue)
                {
                    if (sendQueue.Count == 0)
                    {
                        sender = null;
                        Monitor.PulseAll(sendQueue);
                        return;
                    }
                    infoRoot = sendQueue.Dequeue();
                }
                Send(infoRoot);
            }
        }

        private static void Send(MLInfoRoot infoRoot)
        {
            try
            {
                using (MemoryStream stream = new MemoryStream())
                using (WebClient client = new WebClient())
                {
                    serializer.Serialize(stream, infoRoot);
                    client.Headers[HttpRequestHeader.ContentType] = "text/xml";
                    client.UploadData(MLConfig.Local.StatServiceUrl, stream.ToArray());
                }
            }
            catch (Exception ex)
            {
                // The package is dropped and the import goes on.
                Trace.TraceError("Statistics package not delivered: " + ex.Message);
            }
        }
    }
}
