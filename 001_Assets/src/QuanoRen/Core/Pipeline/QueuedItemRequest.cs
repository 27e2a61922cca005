using System;

namespace QuanoRen.Core.Pipeline
{
    // When a pipeline queue item was first and last asked after.
    public class QueuedItemRequest
    {
        public readonly string QueueId;
        public DateTime FirstRequestTime;
        public DateTime LastRequestTime;

        public QueuedItemRequest(string queueId)
        {
            QueueId = queueId;
            FirstRequestTime = LastRequestTime = DateTime.Now;
        }
    }

    public class PipelineError
    {
        public readonly string Message;
        public string ErrorCode;

        public PipelineError(string message)
        {
            Message = message ?? "";
            int colon = Message.IndexOf(':');
            ErrorCode = colon > 0 ? Message.Substring(0, colon).Trim() : Message;
        }
    }
}
