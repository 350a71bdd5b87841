using System.Collections.Generic;

namespace Shared.Websocket;

public static class WebsocketMasking
{
    public static void MaskPayload(
        IList<byte> input, int inputOffset, int inputLength,
        IList<byte> output, int outputOffset,
        byte[] MaskingKey)
    {
        for (var i = 0; i < inputLength; i++)
            output[i + outputOffset] = (byte)(input[i + inputOffset] ^ MaskingKey[i % MaskingKey.Length]);
    }

    public static void UnmaskPayload(
        IList<byte> input, int inputOffset, int inputLength,
        IList<byte> output, int outputOffset,
        byte[] MaskingKey)
    {
        MaskPayload(input, inputOffset, inputLength, output, outputOffset, MaskingKey);
    }
}
