/*
 * Applies XOR masking, in which byte i is XORed with key byte i modulo the key length. Applying it
 * twice with the same key restores the input, so unmasking simply reuses masking. For example,
 * 0x41 with key byte 0x0F gives 0x4E, and masking that again gives back 0x41.
 */
using System.Collections.Generic;

namespace Shared.Websocket;

public static class WebsocketMasking
{
    public static void MaskPayload(
        IList<byte> input, int inputOffset, int inputLength,
        IList<byte> output, int outputOffset,
        byte[] maskingKey)
    {
        for (var i = 0; i < inputLength; i++)
            output[i + outputOffset] = (byte)(input[i + inputOffset] ^ maskingKey[i % maskingKey.Length]);
    }

    public static void UnmaskPayload(
        IList<byte> input, int inputOffset, int inputLength,
        IList<byte> output, int outputOffset,
        byte[] maskingKey)
    {
        MaskPayload(input, inputOffset, inputLength, output, outputOffset, maskingKey);
    }
}
