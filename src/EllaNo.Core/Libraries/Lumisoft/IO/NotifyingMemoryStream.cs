/*
 * A memory stream that passes each written buffer slice to DataWritten subscribers instead of
 * storing it.
 */
using System;
using System.IO;

namespace EllaNo.Core.Libraries.Lumisoft.IO
{
    internal class NotifyingMemoryStream : MemoryStream
    {
        public event Action<byte[], int, int> DataWritten;

        public override void Write(byte[] buffer, int offset, int count)
        {
            // With no subscribers, the written bytes are simply dropped.
            this.DataWritten?.Invoke(buffer, offset, count);
        }
    }
}
