/*
 * JSON converter for DateTime that reads ISO 8601 strings and writes the round-trip format with
 * the fraction cut to three digits.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Utility.Json;

public class NoFractionDateTimeConverter : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (typeToConvert != typeof(DateTime)) throw new FormatException();
        if (reader.TryGetDateTime(out var value))
        {
            return value;
        }

        throw new FormatException();
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        Span<byte> utf8Bytes = stackalloc byte[33];
        var result = Utf8Formatter.TryFormat(value, utf8Bytes, out var bytesWritten, new StandardFormat('O', 255));
        if (!result) throw new FormatException();
        byte[] utf8BytesWithoutFraction = new byte[bytesWritten - 4];
        // The round-trip form is yyyy-MM-ddTHH:mm:ss.fffffff plus any offset. Copying bytes 0-22
        // and then from byte 27 drops the last four fractional digits, so .1234567Z becomes .123Z.
        // The 33-byte buffer fits the longest form, 27 characters plus +hh:mm.
        Buffer.BlockCopy(utf8Bytes.ToArray(), 0, utf8BytesWithoutFraction, 0, 23);
        Buffer.BlockCopy(utf8Bytes.ToArray(), 27, utf8BytesWithoutFraction, 23, bytesWritten - 27);
        writer.WriteStringValue(utf8BytesWithoutFraction);
    }
}
