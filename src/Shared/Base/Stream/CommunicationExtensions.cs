/*
 * Extension methods that wrap a text message channel as a System.IO.Stream of newline-ended UTF-8
 * lines, with an optional name shown in trace logs.
 */
using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream;

public static class CommunicationExtensions {
  public static System.IO.Stream AsStream(this ITextMessageCommunication communication) => new CommunicationTextLineStream(communication);
  public static System.IO.Stream AsStream(this ITextMessageCommunication communication, string debugName) => new CommunicationTextLineStream(communication, debugName);
}
