namespace Shared.Websocket;

/*
FIN bit: 1 bit
Indicates that this is the final fragment in a message.  The first
fragment MAY also be the final fragment.

   RSV1, RSV2, RSV3: 1 bit each

   MUST be 0 unless an extension is negotiated that defines meanings
   for non-zero values.  If a nonzero value is received and none of
   the negotiated extensions defines the meaning of such a nonzero
   value, the receiving endpoint MUST _Fail the WebSocket
   Connection_.

   Opcode: 4 bits

   Defines the interpretation of the payload data.  If an unknown
   opcode is received, the receiving endpoint MUST _Fail the
   WebSocket Connection_.  The following values are defined.

   *  %x0 denotes a continuation frame
   *  %x1 denotes a text frame
   *  %x2 denotes a binary frame
   *  %x3-7 are reserved for further non-control frames
   *  %x8 denotes a connection close
   *  %x9 denotes a ping
   *  %xA denotes a pong
   *  %xB-F are reserved for further control frames

 Mask: 1 bit
 Defines whether the payload data is masked.  If set to 1, a
 masking key is present in masking-key, and this is used to unmask
 the payload data as per Section 5.3.  All frames sent from client
 to server have this bit set to 1.

 Payload len: 7 bits, 7+16 bits, or 7+64 bits
 The length of the payload data, in bytes.  If 0-125, that is the
 payload length.  Values of 126 and 127 indicate that the payload
 length is carried by additional 2 bytes (16 bit unsigned) or 8
 bytes respectively.

 Masking-key: 0 or 4 bytes
 All frames sent from the client to the server are masked by a
 32-bit value that is contained within the frame.  This field is
 present only when the bit MASK is set to 1.

 Payload data: (x+y) bytes
 The payload data is defined as any extension data followed by
 application data.

*/

public class WebsocketFrame
{
    public bool IsFin { get; set; }
    public bool IsMasked { get; set; }
    public bool IsRsv1 { get; set; }
    public bool IsRsv2 { get; set; }
    public bool IsRsv3 { get; set; }
    public byte[]? MaskingKey { get; set; }
    public WebsocketOpcode Opcode { get; set; }
    public WebsocketPayload? Payload { get; set; }
    /// <summary>
    /// After Parse this holds only the 7-bit field (0-127). It holds the real length only after
    /// ParseExtended when the field is 126 or 127.
    /// </summary>
    public ulong PayloadLength { get; set; }
    /// <summary>
    /// Octets after the first two that carry the extended length: 0, 2 or 8.
    /// </summary>
    public int PayloadLengthHeaderExtraOctetCount { get; set; }
    /// <summary>
    /// Extended length octets plus 4 when a masking key is present, so the whole header is 2 plus
    /// this many bytes.
    /// </summary>
    public int ExtraHeaderOctetSize { get; set; }
    /// <summary>
    /// Parse sets this to 2. Only after ParseExtended does it point at the first payload byte.
    /// </summary>
    public int PayloadOffset { get;  set; }
}
