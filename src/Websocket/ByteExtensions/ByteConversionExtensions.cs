using System.Buffers.Binary;

namespace Shared.Websocket.ByteExtensions
{
  internal enum ByteOrder : byte
  {
    LittleEndian = 0,
    BigEndian = 1
  }
}
