/*
 * Contracts for a channel that exchanges whole string messages, both blocking and asynchronously,
 * and for a factory that creates such a channel from an id.
 */
using System;
using System.Threading.Tasks;

namespace Shared.Base.Stream.Interfaces;

public interface ITextMessageCommunication : IDisposable {
  void SendMessage(string message);
  Task SendMessageAsync(string message);
  string ReadMessage();
  Task<string> ReadMessageAsync();
}

public interface ITextMessageCommunicationFactory {
  ITextMessageCommunication CreateTextMessageCommunication(string id);
}
