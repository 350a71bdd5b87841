/*
 * Presents an ITextMessageCommunication as a byte stream that cannot seek. Each message read
 * becomes UTF-8 bytes ending in '\n'. Written bytes are cut into complete lines, and each line is
 * sent as one message. When a read asks for fewer bytes than a message holds, the rest waits in
 * _readBuffer for the next read. When a write ends mid-line, the text after the last '\n' waits in
 * _writeBuffer until a later write completes the line. Closing marks the stream disposed and
 * disposes the wrapped communication.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;

namespace Shared.Base.Stream;
public class CommunicationTextLineStream : System.IO.Stream, IDisposableObservable {
  private readonly ITextMessageCommunication _textCommunication;
  private readonly string _debugName;

  public CommunicationTextLineStream(ITextMessageCommunication textCommunication, string debugName = "stream") {
    _textCommunication = textCommunication;
    _debugName = debugName;
  }

  public override bool CanRead { get; } = true;
  public override bool CanWrite { get; } = true;
  public override bool CanSeek { get; } = false;
  public override void Close() {
    IsDisposed = true;
    _textCommunication.Dispose();
    base.Close();
  }

  /// <summary>
  /// Does nothing. A trailing partial line stays in _writeBuffer until a later write supplies its
  /// '\n'.
  /// </summary>
  public override void Flush() {}

  /// <summary>
  /// Bytes of the current message not yet handed out. A new message is read only when this is
  /// empty.
  /// </summary>
  private byte[] _readBuffer = new byte[0];
  public override int Read(byte[] buffer, int offset, int count) {
    var encoding = new UTF8Encoding();
    byte[] message;
    if (_readBuffer.Length == 0) {
      message = encoding.GetBytes(_textCommunication.ReadMessage() + '\n');
    } else {
      message = _readBuffer;
    }

    return TransformMessage(buffer, offset, count, message, encoding);
  }

  public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) {
    var encoding = new UTF8Encoding();
    byte[] message;
    if (_readBuffer.Length == 0) {
      message = encoding.GetBytes(await _textCommunication.ReadMessageAsync() + '\n');
    } else {
      message = _readBuffer;
    }

    return TransformMessage(buffer, offset, count, message, encoding);
  }

  /// <summary>
  /// Copies at most count bytes and keeps the rest. For example, message "abc" becomes 4 bytes with
  /// the added '\n'. With count 3, three bytes are copied and the '\n' is kept, so the next read
  /// returns 1 byte without fetching a new message.
  /// </summary>
  private int TransformMessage(byte[] buffer, int offset, int count, byte[] msgBuffer, UTF8Encoding encoding) {
    Log.Trace($"{_debugName} received '{encoding.GetString(msgBuffer)}'");
    if (msgBuffer.Length <= count) {
      _readBuffer = new byte[0];
      Array.Copy(msgBuffer, 0, buffer, offset, msgBuffer.Length);
      return msgBuffer.Length;
    }

    Array.Copy(msgBuffer, 0, buffer, offset, count);
    var countLeft = msgBuffer.Length - count;
    var leftBuffer = new byte[countLeft];
    Array.Copy(msgBuffer, count, leftBuffer, 0, countLeft);
    _readBuffer = leftBuffer;
    return count;
  }


  public override void Write(byte[] buffer, int offset, int count) {
    foreach (var message in TakeLines(buffer, offset, count)) {
      Log.Trace($"{_debugName} writing '{message}'");
      _textCommunication.SendMessage(message);
    }
  }

  public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) {
    foreach (var message in TakeLines(buffer, offset, count)) {
      Log.Trace($"{_debugName} writing '{message}'");
      await _textCommunication.SendMessageAsync(message);
    }
  }

  private readonly System.IO.MemoryStream _writeBuffer = new();

  /// <summary>
  /// Returns only whole lines. Writing "a\nb" sends "a\n" and keeps "b". A later "c\n" then sends
  /// "bc\n". With no '\n', LastIndexOf gives -1, end is 0, nothing is sent and all bytes stay
  /// buffered. Empty lines are dropped by RemoveEmptyEntries. The lock keeps concurrent writers
  /// from interleaving the buffer.
  /// </summary>
  private List<string> TakeLines(byte[] buffer, int offset, int count) {
    lock (_writeBuffer) {
      _writeBuffer.Write(buffer, offset, count);
      var data = _writeBuffer.ToArray();
      var end = Array.LastIndexOf(data, (byte)'\n') + 1;
      _writeBuffer.SetLength(0);
      _writeBuffer.Write(data, end, data.Length - end);
      return Encoding.UTF8.GetString(data, 0, end).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line + '\n').ToList();
    }
  }

  public override long Length => throw ThrowDisposedOr(new NotSupportedException());
  public override long Position {
    get => throw ThrowDisposedOr(new NotSupportedException());
    set => throw ThrowDisposedOr(new NotSupportedException());
  }
  public override long Seek(long offset, System.IO.SeekOrigin origin) {
    throw ThrowDisposedOr(new NotSupportedException());
  }

  public override void SetLength(long value) {
    throw ThrowDisposedOr(new NotSupportedException());
  }

  public bool IsDisposed { get; private set;  }

  /// <summary>
  /// Verify.NotDisposed throws ObjectDisposedException after Close. Otherwise the given exception
  /// is thrown. The method never returns, so callers write "throw" only to satisfy the compiler.
  /// </summary>
  private Exception ThrowDisposedOr(Exception ex) {
    Verify.NotDisposed(this);
    throw ex;
  }
}
