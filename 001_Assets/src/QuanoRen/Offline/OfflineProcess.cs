using System;
using System.Collections.Generic;

namespace QuanoRen.Offline
{
    // A pipeline queue item as the server reports it: its status and the files it made.
    [Serializable]
    public class OfflineProcess
    {
        // Seconds the pipeline takes at least, and per megabyte of the file sent.
        private const double BaseSeconds = 5;
        private const double SecondsPerMegabyte = 2;

        public string status;
        public string dateCreated;
        public string errorMessage;
        public long originalFileSizeInBytes;
        public List<File> files = new List<File>();

        // Seconds the processing is expected to take in all, from the size of the file sent.
        public double GetTotalEstimate()
        {
            if (originalFileSizeInBytes <= 0)
            {
                return 0;
            }

            return BaseSeconds + SecondsPerMegabyte * originalFileSizeInBytes / (1024.0 * 1024.0);
        }
    }

    // A file a pipeline item made.
    [Serializable]
    public class File
    {
        public string fileExtension;
        public string fileUrl;
        public string md5;
    }

    // The statuses of a pipeline queue item.
    public static class QueueStatus
    {
        public const string Undefined = "undefined";
        public const string Queued = "queued";
        public const string InProcess = "inprocess";
        public const string Completed = "completed";
        public const string Done = "done";
        public const string Failed = "failed";
        public const string Aborted = "aborted";
    }
}
