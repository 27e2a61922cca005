// Replacement for Best.HTTP's multipart/form-data upload stream: fields are added, then the request reads the
// encoded body (boundary, part headers, data) from it; the request sends its Content-Type with the boundary.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Best.HTTP.Request.Upload.Forms
{
    public class MultipartFormDataStream : Stream
    {
        readonly string m_Boundary = "BestHTTP_" + Guid.NewGuid().ToString("N");
        readonly List<(string header, Stream data)> m_Parts = new List<(string, Stream)>();
        MemoryStream m_Body;

        public string ContentType => "multipart/form-data; boundary=\"" + m_Boundary + "\"";

        public MultipartFormDataStream AddField(string fieldName, string value) =>
            AddStreamField(fieldName, new MemoryStream(Encoding.UTF8.GetBytes(value ?? "")), null, "text/plain; charset=utf-8");

        public MultipartFormDataStream AddStreamField(string fieldName, Stream data, string fileName = null, string mimeType = null)
        {
            if (m_Body != null) throw new InvalidOperationException("The form has already been read");
            var header = new StringBuilder();
            header.Append("--").Append(m_Boundary).Append("\r\n");
            header.Append("Content-Disposition: form-data; name=\"").Append(fieldName).Append('"');
            if (fileName != null) header.Append("; filename=\"").Append(fileName).Append('"');
            header.Append("\r\n");
            header.Append("Content-Type: ").Append(mimeType ?? "application/octet-stream").Append("\r\n\r\n");
            m_Parts.Add((header.ToString(), data));
            return this;
        }

        MemoryStream Body
        {
            get
            {
                if (m_Body != null) return m_Body;
                m_Body = new MemoryStream();
                foreach (var (header, data) in m_Parts)
                {
                    byte[] head = Encoding.UTF8.GetBytes(header);
                    m_Body.Write(head, 0, head.Length);
                    data.CopyTo(m_Body);
                    m_Body.Write(new byte[] { (byte)'\r', (byte)'\n' }, 0, 2);
                }
                byte[] end = Encoding.UTF8.GetBytes("--" + m_Boundary + "--\r\n");
                m_Body.Write(end, 0, end.Length);
                m_Body.Position = 0;
                return m_Body;
            }
        }

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => false;
        public override long Length => Body.Length;

        public override long Position
        {
            get => Body.Position;
            set => Body.Position = value;
        }

        public override int Read(byte[] buffer, int offset, int count) => Body.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => Body.Seek(offset, origin);
        public override void Flush() { }
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
