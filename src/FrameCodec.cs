/*
 * Builds and parses WebSocket frame bytes for RawSocketTransport: the handshake accept value,
 * frame headers in 7-bit, 16-bit or 64-bit length forms, and the 4-byte XOR mask. EncodeFrame and
 * TryDecodeHeader use the same big-endian length layout. GetExtendedLengthSize lets a reader learn
 * from the second header byte how many more length bytes to fetch before decoding.
 */
using System;
using System.Security.Cryptography;
using System.Text;

internal static class FrameCodec
{
    public static string ComputeAcceptKey(string key)
    {
        // Appends a fixed suffix to the client key, takes SHA-1 and base64-encodes the hash.
        // Handshake compares the result with the server's accept header.
        byte[] bytes = Encoding.ASCII.GetBytes(key + StringLookup.od(1653463764));
        byte[] inArray = SOLNOTEC.Support.CPLLCSHA1.compute(bytes);
        return Convert.ToBase64String(inArray);
    }

    public static byte[] EncodeFrame(int opcode, byte[] payload, byte[] mask)
    {
        int length = payload.Length;
        // Example: a 300-byte payload needs the 16-bit form, so headerSize is 4 and frame[1..3]
        // are 0x7E|maskBit, 1 and 44. With a mask the whole frame is 4 + 4 + 300 = 308 bytes.
        int headerSize = ((length < 126) ? 2 : ((length <= 65535) ? 4 : 10));
        int maskBit = ((mask != null) ? 128 : 0);
        byte[] frame = new byte[headerSize + ((mask != null) ? 4 : 0) + length];
        // Sets the FIN bit, so each call produces one complete, unfragmented frame.
        frame[0] = (byte)(0x80 | opcode);
        if (length < 126)
        {
            frame[1] = (byte)(maskBit | length);
        }
        else if (length <= 65535)
        {
            frame[1] = (byte)(maskBit | 0x7E);
            frame[2] = (byte)(length >> 8);
            frame[3] = (byte)length;
        }
        else
        {
            frame[1] = (byte)(maskBit | 0x7F);
            for (int i = 0; i < 8; i++)
            {
                frame[2 + i] = (byte)((long)length >> (7 - i) * 8);
            }
        }
        if (mask == null)
        {
            Array.Copy(payload, 0, frame, headerSize, length);
        }
        else
        {
            Array.Copy(mask, 0, frame, headerSize, 4);
            for (int j = 0; j < length; j++)
            {
                // Mask bytes cycle by j % 4, the same cycle ApplyMask uses to undo the mask.
                frame[headerSize + 4 + j] = (byte)(payload[j] ^ mask[j % 4]);
            }
        }
        return frame;
    }

    public static int GetExtendedLengthSize(byte lengthByte)
    {
        switch (lengthByte & 0x7F)
        {
            case 127:
                return 8;
            case 126:
                return 2;
            default:
                return 0;
        }
    }

    public static bool TryDecodeHeader(byte[] buffer, int count, out bool fin, out int opcode, out bool masked, out long payloadLength, out int headerLength)
    {
        fin = false;
        opcode = 0;
        masked = false;
        payloadLength = 0L;
        headerLength = 2;
        if (count < 2)
        {
            return false;
        }
        fin = (buffer[0] & 0x80) != 0;
        opcode = buffer[0] & 0xF;
        masked = (buffer[1] & 0x80) != 0;
        // Values 126 and 127 mark the longer length forms handled below. A buffer too short for
        // its form returns false with the outputs only partly filled.
        payloadLength = buffer[1] & 0x7Fu;
        if (payloadLength == 126)
        {
            if (count < 4)
            {
                return false;
            }
            payloadLength = (buffer[2] << 8) | buffer[3];
            headerLength = 4;
        }
        else if (payloadLength == 127)
        {
            if (count < 10)
            {
                return false;
            }
            payloadLength = 0L;
            for (int j = 0; j < 8; j++)
            {
                payloadLength = (payloadLength << 8) | buffer[2 + j];
            }
            headerLength = 10;
        }
        return true;
    }

    public static void ApplyMask(byte[] data, byte[] mask, int offset)
    {
        for (int i = 0; i < data.Length; i++)
        {
            // offset picks where the 4 mask bytes start inside mask; the callers here pass 0.
            data[i] ^= mask[offset + i % 4];
        }
    }
}
