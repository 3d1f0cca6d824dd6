/*
 * Sends and receives strings over a stream as a 4-byte big-endian length prefix followed by the
 * UTF-16 little-endian bytes of the text. The read methods and write methods use the same framing,
 * so either read method can decode what either write method produced. Both read methods return an
 * empty string when the prefix is invalid or the stream ends before the whole body arrives. For
 * example, "Hi" is written as 00 00 00 04 followed by four body bytes, and the write methods
 * return 8.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace ExchangeOnlineUtilityWPFGUI
{
    public class StreamString
    {
        private Stream ioStream;
        private UnicodeEncoding streamEncoding;

        public StreamString(Stream ioStream)
        {
            this.ioStream = ioStream;
            streamEncoding = new UnicodeEncoding();
        }

        public string ReadString()
        {
            // ReadByte returns -1 at end of stream, and -1 has every bit set, so OR-ing it into
            // any position makes len -1 and the check below rejects it.
            int len = ioStream.ReadByte() << 24 | ioStream.ReadByte() << 16 | ioStream.ReadByte() << 8 | ioStream.ReadByte();
            // The cap of 1 << 30 bytes (1,073,741,824) limits how large a buffer a bad prefix can
            // allocate.
            if (len < 0 || len > 1 << 30) return string.Empty;

            var inBuffer = new byte[len];
            int totalRead = 0;
            while (totalRead < len)
            {
                int read = ioStream.Read(inBuffer, totalRead, len - totalRead);
                // A zero-byte read means the stream ended mid-body, so the partial data is
                // dropped.
                if (read == 0) return string.Empty;
                totalRead += read;
            }
            return streamEncoding.GetString(inBuffer);
        }

        public async Task<string> ReadStringAsync()
        {
            // The header bytes are still read synchronously, one at a time, and each is checked
            // for end of stream before the length is assembled.
            int b0 = ioStream.ReadByte(); if (b0 == -1) return string.Empty;
            int b1 = ioStream.ReadByte(); if (b1 == -1) return string.Empty;
            int b2 = ioStream.ReadByte(); if (b2 == -1) return string.Empty;
            int b3 = ioStream.ReadByte(); if (b3 == -1) return string.Empty;
            int len = (b0 << 24) | (b1 << 16) | (b2 << 8) | b3;
            if (len < 0 || len > 1 << 30) return string.Empty;

            var inBuffer = new byte[len];
            int totalRead = 0;
            while (totalRead < len)
            {
                int read = await ioStream.ReadAsync(inBuffer, totalRead, len - totalRead);
                if (read == 0) return string.Empty;
                totalRead += read;
            }
            return streamEncoding.GetString(inBuffer);
        }

        public async Task<int> WriteStringAsync(string outString)
        {
            var outBuffer = streamEncoding.GetBytes(outString);
            int len = outBuffer.Length;
            // The length is written highest byte first, which matches the order the read methods
            // shift it back together.
            await ioStream.WriteAsync(new[] { (byte)(len >> 24), (byte)(len >> 16), (byte)(len >> 8), (byte)len }, 0, 4);
            await ioStream.WriteAsync(outBuffer, 0, len);
            await ioStream.FlushAsync();
            return len + 4;
        }

        public int WriteString(string outString)
        {
            byte[] outBuffer = streamEncoding.GetBytes(outString);
            int len = outBuffer.Length;

            ioStream.WriteByte((byte)(len >> 24));
            ioStream.WriteByte((byte)(len >> 16));
            ioStream.WriteByte((byte)(len >> 8));
            ioStream.WriteByte((byte)len);

            ioStream.Write(outBuffer, 0, len);
            ioStream.Flush();

            return len + 4;
        }
    }
}
