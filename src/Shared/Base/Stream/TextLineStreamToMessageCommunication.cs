/*
 * Turns a byte-level ICommunication into string messages. Sending encodes the message as UTF-8 and
 * adds no delimiter, so callers include their own '\n'. Reading decodes incoming chunks into
 * _textBuffer and returns text up to the first '\n'.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream;

public class TextLineStreamToMessageCommunication : ITextMessageCommunication {
  private string _textBuffer = string.Empty;
  /// <summary>
  /// A stateful decoder, so a multi-byte UTF-8 character split across two chunks is completed on
  /// the next chunk rather than garbled.
  /// </summary>
  private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
  private readonly ICommunication _communication;

  public TextLineStreamToMessageCommunication(ICommunication communication) {
    _communication = communication;
  }

  public void SendMessage(string message) {
    var octets = Encoding.UTF8.GetBytes(message);
    _communication.Send(octets);
  }

  public async Task SendMessageAsync(string message) {
    var octets = Encoding.UTF8.GetBytes(message);
    await _communication.SendAsync(octets);
  }

  public string ReadMessage() {
    // Keeps reading chunks until at least one full line is buffered. Text already holding a '\n'
    // returns without any read.
    while (_textBuffer.IndexOf('\n') == -1) {
      var data = _communication.Read();
      var chars = new char[_decoder.GetCharCount(data, 0, data.Length)];
      _textBuffer += new string(chars, 0, _decoder.GetChars(data, 0, data.Length, chars, 0));
    }

    return CommandFromBuffer();
  }

  public async Task<string> ReadMessageAsync() {
    while (_textBuffer.IndexOf('\n') == -1) {
      var data = await _communication.ReadAsync();
      var chars = new char[_decoder.GetCharCount(data, 0, data.Length)];
      _textBuffer += new string(chars, 0, _decoder.GetChars(data, 0, data.Length, chars, 0));
    }

    return CommandFromBuffer();
  }

  /// <summary>
  /// Splits off the first line without its '\n'. For example, buffer "a\nb" returns "a" and keeps
  /// "b".
  /// </summary>
  private string CommandFromBuffer() {
    var enterPos = _textBuffer.IndexOf('\n');
    var result = _textBuffer.Substring(0, enterPos);
    _textBuffer = _textBuffer.Substring(enterPos + 1);

    return result;
  }

  public void Dispose() {
    _communication.Dispose();
  }
}
