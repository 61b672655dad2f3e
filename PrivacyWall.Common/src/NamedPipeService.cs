/*
 * Moves whole strings over a local named pipe, one message per connection, with an optional reply
 * on the same connection. A client call connects within two seconds and writes the text; the
 * response variant then reads one string back. A listener runs on a background task: it opens a
 * single-instance server pipe, waits for a connection, passes the decoded text to the callback,
 * then disposes that pipe and opens a fresh one. Each string is framed as a header followed by
 * chunks of at most 65530 bytes, each chunk prefixed by its 16-bit size, with all integers
 * big-endian. Failures in sending, reading and the callbacks go to ExceptionThrown rather than to
 * the caller.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PrivacyWall.Common
{
    public class NamedPipeService
    {
        private const string LocalServerName = ".";
        /// <summary>
        /// Milliseconds a client waits to connect before Connect throws.
        /// </summary>
        private const int TimeOut = 2000;
        /// <summary>
        /// Largest number of data bytes in one chunk. It stays below 65536 so the chunk size fits
        /// the two-byte size prefix.
        /// </summary>
        private const int MaxChunkDataSize = 65530;
        /// <summary>
        /// Bytes written after the header size and compared byte by byte when reading; both ends
        /// build the same array in the constructor.
        /// </summary>
        private readonly byte[] _bundleHeaderSignature;

        /// <summary>
        /// Woken either by a completed connection or by StopListening. The listen loop tells the
        /// two apart by whether the connection wait has completed.
        /// </summary>
        private readonly ManualResetEvent _signal = new ManualResetEvent(false);
        private readonly string _pipeName;

        /// <summary>
        /// The sender passed to handlers is the pipe name string, not this instance.
        /// </summary>
        public event EventHandler<ExceptionThrownEventArgs> ExceptionThrown;

        public NamedPipeService(string pipeName)
        {
            _pipeName = pipeName;
            _bundleHeaderSignature = new byte[] {0x01, 0x02, 0x03, 0x04};
        }

        public void SendMessage(string message, Encoding encoding = null)
        {
            if (encoding == null)
            {
                encoding = Encoding.Unicode;
            }
            try
            {
                using (var pipe = new NamedPipeClientStream(LocalServerName, _pipeName, PipeDirection.InOut,
                    PipeOptions.Asynchronous))
                {
                    // Throws if no listener accepts within two seconds. The listener holds only
                    // one server instance, so a client arriving while another message is being
                    // handled may time out. The error is reported below.
                    pipe.Connect(TimeOut);
                    WriteString(message, pipe, encoding);
                }
            }
            catch (Exception ex)
            {
                if (ExceptionThrown != null)
                {
                    ExceptionThrown(_pipeName, new ExceptionThrownEventArgs(ex));
                }
            }
        }

        public void StartListen(Action<string> messageReceived, Encoding encoding = null)
        {
            if (encoding == null)
            {
                encoding = Encoding.Unicode;
            }
            _signal.Reset();
            // Reset clears a stop left by an earlier StopListening; without it, the new loop would
            // exit at once. The call returns immediately while the loop runs on the task.
            Task.Factory.StartNew(() => Listen(messageReceived, encoding));
        }

        public string SendMessageWithResponse(string message, Encoding encoding = null)
        {
            if (encoding == null)
            {
                encoding = Encoding.Unicode;
            }
            try
            {
                using (var pipe = new NamedPipeClientStream(LocalServerName, _pipeName, PipeDirection.InOut,
                    PipeOptions.Asynchronous))
                {
                    pipe.Connect(TimeOut);
                    WriteString(message, pipe, encoding);
                    return ReadString(pipe, encoding);
                }
            }
            catch (Exception ex)
            {
                if (ExceptionThrown != null)
                {
                    ExceptionThrown(_pipeName, new ExceptionThrownEventArgs(ex));
                }
                // Null marks failure, as distinct from the empty string a listener sends when it
                // has no reply.
                return null;
            }
        }

        public void StartListenWithResponse(Func<string, string> messageReceived, Encoding encoding = null)
        {
            if (encoding == null)
            {
                encoding = Encoding.Unicode;
            }
            _signal.Reset();
            Task.Factory.StartNew(() => ListenWithResponse(messageReceived, encoding));
        }

        /// <summary>
        /// If the loop is handling a message, it finishes that message and then exits, because the
        /// next wait returns at once without a connection.
        /// </summary>
        public void StopListening()
        {
            _signal.Set();
        }

        /// <summary>
        /// Accepts connections one at a time until stopped. For each connection it reads one framed
        /// string and passes it to the callback.
        /// </summary>
        private void Listen(Action<string> messageReceived, Encoding encoding)
        {
            PipeSecurity security = null;

            try
            {
                security = new PipeSecurity();
                // Grants the Everyone (world) SID read and write access to the pipe.
                var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                var rule = new PipeAccessRule(everyone, PipeAccessRights.ReadWrite,
                    AccessControlType.Allow);
                security.AddAccessRule(rule);
            }
            catch (Exception ex)
            {
                if (ExceptionThrown != null)
                {
                    ExceptionThrown(_pipeName, new ExceptionThrownEventArgs(ex));
                }
            }

            // If the security object could not be built, no listener is created; the error has
            // already been reported.
            if (security == null)
            {
                return;
            }

            while (true)
            {
                using (var pipeListener = CreatePipeListener(security))
                {
                    // The completion callback sets the same event that StopListening sets, so one
                    // WaitOne covers both cases.
                    var asyncResult = pipeListener.BeginWaitForConnection(_ => _signal.Set(), null);

                    _signal.WaitOne();

                    // A wait that has not completed means the signal came from StopListening.
                    if (asyncResult.IsCompleted)
                    {
                        // Without this reset, the next iteration's WaitOne would return
                        // immediately and, with no connection yet, the loop would stop after the
                        // first message.
                        _signal.Reset();
                        pipeListener.EndWaitForConnection(asyncResult);

                        try
                        {
                            string message = ReadString(pipeListener, encoding);
                            if (messageReceived != null)
                            {
                                messageReceived(message);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (ExceptionThrown != null)
                            {
                                ExceptionThrown(_pipeName, new ExceptionThrownEventArgs(ex));
                            }
                            // Leaving the using block disposes the failed pipe, and the next
                            // iteration creates a new listener.
                            continue;
                        }
                    }
                    else
                    {
                        // Leaving the loop disposes this listener and ends the task.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Runs the same loop as Listen, but writes the callback's result back over the same
        /// connection before the pipe is disposed.
        /// </summary>
        private void ListenWithResponse(Func<string, string> messageReceived, Encoding encoding)
        {
            PipeSecurity security = null;

            try
            {
                security = new PipeSecurity();
                var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                var rule = new PipeAccessRule(everyone, PipeAccessRights.ReadWrite,
                    AccessControlType.Allow);
                security.AddAccessRule(rule);
            }
            catch (Exception ex)
            {
                if (ExceptionThrown != null)
                {
                    ExceptionThrown(_pipeName, new ExceptionThrownEventArgs(ex));
                }
            }

            if (security == null)
            {
                return;
            }

            while (true)
            {
                using (var pipeListener = CreatePipeListener(security))
                {
                    var asyncResult = pipeListener.BeginWaitForConnection(_ => _signal.Set(), null);

                    _signal.WaitOne();

                    if (asyncResult.IsCompleted)
                    {
                        _signal.Reset();
                        pipeListener.EndWaitForConnection(asyncResult);

                        try
                        {
                            string message = ReadString(pipeListener, encoding);

                            string responseMessage = null;
                            if (messageReceived != null)
                            {
                                responseMessage = messageReceived(message);
                            }

                            // A reply frame is written on every successful read, even when there
                            // is no callback or it returns null. In that case the client receives
                            // a zero-length frame and reads an empty string.
                            WriteString(responseMessage ?? string.Empty, pipeListener, encoding);
                        }
                        catch (Exception ex)
                        {
                            if (ExceptionThrown != null)
                            {
                                ExceptionThrown(_pipeName, new ExceptionThrownEventArgs(ex));
                            }
                            continue;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        private NamedPipeServerStream CreatePipeListener(PipeSecurity security)
        {
            // Unix sockets have no ACL: there the listener is created without one
            var pipeSecurity = (Environment.OSVersion.Platform == PlatformID.Unix) ? null : security;

            // One server instance is allowed per name, and 1 is given as the in and out buffer
            // sizes.
            return new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, 1, 1, pipeSecurity);
        }

        /// <summary>
        /// Encodes the whole string once, writes the header, then writes chunks until every byte
        /// has been sent.
        /// </summary>
        private void WriteString(string outString, Stream stream, Encoding streamEncoding)
        {
            byte[] buffer = streamEncoding.GetBytes(outString);
            int bufferLength = buffer.Length;

            // Ceiling division. For example, 140000 bytes gives 2 full chunks plus one of 8940, so
            // 3; an empty string gives 0 chunks and only a header is sent.
            int chunkCount = bufferLength/MaxChunkDataSize + (bufferLength%MaxChunkDataSize > 0 ? 1 : 0);

            WriteBundleHeader(stream, bufferLength, chunkCount);

            int chunkOffset = 0;
            while (chunkOffset < bufferLength)
            {
                chunkOffset = WriteChunk(stream, buffer, bufferLength, chunkOffset);
            }
        }

        private void WriteBundleHeader(Stream stream, int dataLength, int chunkCount)
        {
            // Bundle header contains signature, int - data length, int - chunks count
            int headerLength = _bundleHeaderSignature.Length + 2*sizeof (int);
            // The size counts the signature and the two ints, 4 + 8 = 12, but not its own two
            // bytes.
            WriteInt16(stream, headerLength); // Size
            stream.Write(_bundleHeaderSignature, 0, _bundleHeaderSignature.Length); // Signature
            WriteInt32(stream, dataLength);
            WriteInt32(stream, chunkCount);
            // The header is flushed before any chunk data is written.
            stream.Flush();
        }

        /// <summary>
        /// Returns the offset of the next unwritten byte, which is what ends the loop in
        /// WriteString. Each chunk is flushed as it is written.
        /// </summary>
        private static int WriteChunk(Stream stream, byte[] data, int dataLength, int chunkOffset)
        {
            // The last chunk takes whatever remains, such as 8940 in the 140000-byte example.
            int chunkSize = Math.Min(dataLength - chunkOffset, MaxChunkDataSize);
            WriteInt16(stream, chunkSize);
            stream.Write(data, chunkOffset, chunkSize);
            stream.Flush();
            return chunkOffset + chunkSize;
        }

        /// <summary>
        /// Collects all chunk bytes before decoding, so a multi-byte character split across a chunk
        /// border still decodes correctly.
        /// </summary>
        private string ReadString(Stream stream, Encoding streamEncoding)
        {
            int dataLength;
            int chunkCount;
            bool validSignature = ReadBundleHeader(stream, out dataLength, out chunkCount);

            if (!validSignature)
            {
                throw new Exception("Invalid header signature");
            }

            // The chunk count must equal the count the writer computes; for example, a declared
            // length of 140000 must come with 3 chunks. A negative value can come from a first
            // length byte of 0x80 or more.
            if (dataLength < 0 || chunkCount < 0 ||
                chunkCount != dataLength/MaxChunkDataSize + (dataLength%MaxChunkDataSize > 0 ? 1 : 0))
            {
                throw new Exception("Invalid header data");
            }

            // Sized to the largest chunk allowed. For a zero length it is empty and no chunk is
            // read.
            byte[] chunkBuffer = new byte[Math.Min(dataLength, MaxChunkDataSize)];

            string message;
            using (var buffer = new MemoryStream())
            {
                for (int i = 0; i < chunkCount; i++)
                {
                    // Each chunk starts with size
                    int chunkSize = ReadChunk(stream, chunkBuffer, 0);
                    // buffer.Length is the number of bytes gathered so far. With 140000 declared
                    // and 131060 gathered, the final chunk may be at most 8940 bytes.
                    if (chunkSize > dataLength - buffer.Length)
                    {
                        throw new Exception("Invalid chunk size");
                    }
                    buffer.Write(chunkBuffer, 0, chunkSize);
                }

                message = streamEncoding.GetString(buffer.ToArray());
            }

            return message;
        }

        /// <summary>
        /// On a signature mismatch, returns false and sets both outputs to -1; ReadString then
        /// throws.
        /// </summary>
        private bool ReadBundleHeader(Stream stream, out int dataLength, out int chunkCount)
        {
            // Read header size
            int headerSize = ReadInt16(stream);

            // Read header signature
            var signature = new byte[_bundleHeaderSignature.Length];
            for (int i = 0; i < signature.Length; i++)
            {
                signature[i] = (byte) stream.ReadByte();
            }

            // Valid only if no byte differs at the same index. A byte missing at end of stream
            // arrives as -1 cast to 0xFF.
            bool validSignature =
                !_bundleHeaderSignature.Where((v, i) => signature[i] != v /* Different signatures */).Any(); // All items are the same

            // Skips the rest of the header, as given by its size field, minus the signature bytes
            // already read. For this writer's header that is 12 − 4 = 8.
            if (!validSignature)
            {
                int extDataSize = headerSize - _bundleHeaderSignature.Length;
                var extData = new byte[extDataSize];
                stream.Read(extData, 0, extDataSize);

                dataLength = -1;
                chunkCount = -1;

                return false;
            }

            // With a valid signature, the fixed layout is read and the size field is not otherwise
            // used.
            dataLength = ReadInt32(stream);
            chunkCount = ReadInt32(stream);

            return true;
        }

        /// <summary>
        /// Reads one size-prefixed chunk into the buffer at the given offset and returns the offset
        /// plus the bytes actually read.
        /// </summary>
        private static int ReadChunk(Stream stream, byte[] buffer, int chunkOffset)
        {
            int chunkSize = ReadInt16(stream);
            // If the stream ends before the size, both ReadByte calls return -1 and the size
            // becomes -257, which is rejected here. A size larger than the buffer is also
            // rejected.
            if (chunkSize < 0 || chunkSize > buffer.Length - chunkOffset)
            {
                throw new Exception("Invalid chunk size");
            }
            int bytesRead = 0;
            // Read may return fewer bytes than asked, so it loops until the whole chunk has
            // arrived.
            while (bytesRead < chunkSize)
            {
                int count = stream.Read(buffer, chunkOffset + bytesRead, chunkSize - bytesRead);
                if (count == 0)
                {
                    // A zero-byte read means the stream ended. The shorter count is returned, and
                    // ReadString copies only those bytes.
                    break;
                }
                bytesRead += count;
            }
            return chunkOffset + bytesRead;
        }

        #region Byte data conversion

        /// <summary>
        /// Writes the low 16 bits high byte first. Only header sizes and chunk sizes up to 65530
        /// reach this method, so nothing is cut off.
        /// </summary>
        private static void WriteInt16(Stream stream, int value)
        {
            if (value < 0)
            {
                throw new ArgumentException("Argument must be positive");
            }

            stream.WriteByte((byte) (value >> 8));
            stream.WriteByte((byte) value);
        }

        private static void WriteInt32(Stream stream, int value)
        {
            if (value < 0)
            {
                throw new ArgumentException("Argument must be positive");
            }

            stream.WriteByte((byte) (value >> 24));
            stream.WriteByte((byte) (value >> 16));
            stream.WriteByte((byte) (value >> 8));
            stream.WriteByte((byte) value);
        }

        /// <summary>
        /// Reads two bytes high byte first; for example, 0xFF 0xFA gives 65530.
        /// </summary>
        private static int ReadInt16(Stream stream)
        {
            return (stream.ReadByte() << 8) + stream.ReadByte();
        }

        /// <summary>
        /// Reads big-endian. A first byte of 0x80 or more shifts into the sign bit and gives a
        /// negative result.
        /// </summary>
        private static int ReadInt32(Stream stream)
        {
            return (stream.ReadByte() << 24) + (stream.ReadByte() << 16) + (stream.ReadByte() << 8) +
                   stream.ReadByte();
        }
        #endregion
    }

    /// <summary>
    /// Carries the caught exception to ExceptionThrown handlers.
    /// </summary>
    public class ExceptionThrownEventArgs : EventArgs
    {
        public Exception Exception { get; private set; }

        public ExceptionThrownEventArgs(Exception exception)
        {
            Exception = exception;
        }
    }
}
