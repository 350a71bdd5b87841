/*
 * Contracts for a byte-level connection that can send, read and connect, and for a server that
 * starts and reports each newly opened connection.
 */
using System;
using System.Threading.Tasks;

namespace Shared.Base.Stream.Interfaces;

public delegate void ConnectionOpenDelegate(ICommunication client);

public interface ICommunication : IDisposable {
  void Send(byte[] data);
  Task SendAsync(byte[] data);

  byte[] Read(int extraTimeout = 0);
  Task<byte[]> ReadAsync();

  void Connect(string ipAddress = null);
}

public interface ICommunicationServer : IDisposable {
  event ConnectionOpenDelegate OnConnectionOpen;

  void Start();
}
