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
        if (Utf8Parser.TryParse(reader.ValueSpan, out DateTime value, out _, 'O'))
        {
            return value;
        }

        throw new FormatException();
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        Span<byte> utf8Bytes = stackalloc byte[28];
        var result = Utf8Formatter.TryFormat(value, utf8Bytes, out _, new StandardFormat('O', 255));
        if (!result) throw new FormatException();
        byte[] utf8BytesWithoutFraction = new byte[24];
        Buffer.BlockCopy(utf8Bytes.ToArray(), 0, utf8BytesWithoutFraction, 0, 23);
        Buffer.BlockCopy(utf8Bytes.ToArray(), utf8Bytes.Length - 1, utf8BytesWithoutFraction, utf8BytesWithoutFraction.Length - 1, 1);
        writer.WriteStringValue(utf8BytesWithoutFraction);
    }
}
