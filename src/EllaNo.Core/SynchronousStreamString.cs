using System.IO;
using System.Text;

namespace EllaNo.Core
{
    // Defines the data protocol for reading and writing strings on our stream
    public class SynchronousStreamString
    {
        private Stream ioStream;
        private UnicodeEncoding streamEncoding;

        public SynchronousStreamString(Stream ioStream)
        {
            this.ioStream = ioStream;
            streamEncoding = new UnicodeEncoding();
        }

        public string ReadString()
        {
            int len = 0;

            len = ioStream.ReadByte() * 256;
            len += ioStream.ReadByte();
            var inBuffer = new byte[len];
            ioStream.ReadExactly(inBuffer, 0, len);

            return streamEncoding.GetString(inBuffer);
        }

        // Returns the number of bytes written
        public int WriteString(string outString)
        {
            byte[] outBuffer = streamEncoding.GetBytes(outString);
            int len = outBuffer.Length;

            // If length is more than buffer read, cap length at buffer read
            // (an even count, so that no two-byte character is split)
            if (len > 65534)
            {
                len = 65534;
            }

            ioStream.WriteByte((byte)(len / 256));
            ioStream.WriteByte((byte)(len & 255));
            ioStream.Write(outBuffer, 0, len);
            ioStream.Flush();

            return outBuffer.Length + 2;
        }
    }
}
