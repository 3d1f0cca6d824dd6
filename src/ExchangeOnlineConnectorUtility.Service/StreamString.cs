/*
 * Frames strings on a stream as a 4-byte big-endian byte count followed by UTF-16 little-endian
 * text. ReadStringAsync mirrors WriteStringAsync, so both pipe ends must use this class or the
 * same layout. Every read failure returns an empty string, which looks the same as a real empty
 * message.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace ExchangeOnlineConnectorUtility.Service;

public class StreamString
{
    private Stream ioStream;
    private UnicodeEncoding streamEncoding;

    public StreamString(Stream ioStream)
    {
        this.ioStream = ioStream;
        streamEncoding = new UnicodeEncoding();
    }

    public async Task<string> ReadStringAsync()
    {
        int b1 = ioStream.ReadByte();
        if (b1 == -1)
        {
            Program.Logger.LogFatal("Unexpected end of stream while reading length.");
            return string.Empty;
        }
        int b2 = ioStream.ReadByte();
        if (b2 == -1)
        {
            Program.Logger.LogFatal("Unexpected end of stream while reading length.");
            return string.Empty;
        }
        int b3 = ioStream.ReadByte();
        if (b3 == -1)
        {
            Program.Logger.LogFatal("Unexpected end of stream while reading length.");
            return string.Empty;
        }
        int b4 = ioStream.ReadByte();
        if (b4 == -1)
        {
            Program.Logger.LogFatal("Unexpected end of stream while reading length.");
            return string.Empty;
        }

        // For example, the bytes 00 00 01 00 give 256. A first byte of 0x80 or more sets the sign
        // bit and makes len negative, which the next check rejects.
        int len = (b1 << 24) | (b2 << 16) | (b3 << 8) | b4;

        if (len < 0 || len > 1073741824) // Memory Overflow, 1 GB 
        {
            Program.Logger.LogFatal($"Invalid or excessive string length: {len}");
            return string.Empty;
        }

        byte[] inBuffer = new byte[len];
        int totalRead = 0;
        // ReadAsync may return fewer bytes than asked for, so the loop keeps reading until the
        // buffer is full.
        while (totalRead < len)
        {
            int bytesRead = await ioStream.ReadAsync(inBuffer, totalRead, len - totalRead);
            // A partly received message is dropped.
            if (bytesRead == 0) return string.Empty; // Stream closed unexpectedly
            totalRead += bytesRead;
        }

        return streamEncoding.GetString(inBuffer);
    }

    public async Task<int> WriteStringAsync(string outString)
    {
        byte[] outBuffer = streamEncoding.GetBytes(outString);
        // The length counts bytes, not characters, so "Hi" gives 4.
        int len = outBuffer.Length;

        // Write 4-byte length prefix manually
        await ioStream.WriteAsync(new byte[] {
            (byte)(len >> 24),
            (byte)(len >> 16),
            (byte)(len >> 8),
            (byte)(len)
        }, 0, 4);

        await ioStream.WriteAsync(outBuffer, 0, len);
        await ioStream.FlushAsync();
        // The count includes the prefix, so "Hi" returns 8.
        return len + 4;
    }
}
