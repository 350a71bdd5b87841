/*
 * Endian-aware conversions between byte arrays and integers that wrap BinaryPrimitives, with
 * ByteOrder selecting big- or little-endian layout.
 */
using System.Buffers.Binary;

namespace Shared.Websocket.ByteExtensions
{
  internal enum ByteOrder : byte
  {
    LittleEndian = 0,
    BigEndian = 1
  }

  internal static class ByteConversionExtensions
  {
    /// <summary>
    /// Maps true to 1 and false to 0.
    /// </summary>
    public static int ToBit(this bool value) => value ? 1 : 0;

    /// <summary>
    /// Reads only the first two bytes; extra bytes are ignored, and a shorter array throws
    /// ArgumentOutOfRangeException. Example: {0x12, 0x34} gives 0x1234 (4660) big-endian and 0x3412
    /// (13330) little-endian.
    /// </summary>
    public static ushort ToUInt16(this byte[] data, ByteOrder order) =>
      order == ByteOrder.BigEndian ? BinaryPrimitives.ReadUInt16BigEndian(data) : BinaryPrimitives.ReadUInt16LittleEndian(data);

    /// <summary>
    /// Same rule for eight bytes: only the first eight are read, and a shorter array throws.
    /// </summary>
    public static ulong ToUInt64(this byte[] data, ByteOrder order) =>
      order == ByteOrder.BigEndian ? BinaryPrimitives.ReadUInt64BigEndian(data) : BinaryPrimitives.ReadUInt64LittleEndian(data);

    public static byte[] ToByteArray(this ushort value, ByteOrder order)
    {
      var data = new byte[sizeof(ushort)];
      if (order == ByteOrder.BigEndian) BinaryPrimitives.WriteUInt16BigEndian(data, value);
      else BinaryPrimitives.WriteUInt16LittleEndian(data, value);
      return data;
    }

    /// <summary>
    /// Writes the signed value in two's complement, so -1 yields eight 0xFF bytes in either order.
    /// </summary>
    public static byte[] ToByteArray(this long value, ByteOrder order)
    {
      var data = new byte[sizeof(long)];
      if (order == ByteOrder.BigEndian) BinaryPrimitives.WriteInt64BigEndian(data, value);
      else BinaryPrimitives.WriteInt64LittleEndian(data, value);
      return data;
    }
  }
}
