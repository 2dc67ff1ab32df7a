/*
 * Converts between pairs of 16-bit registers and 32-bit float or int values under a ByteOrder.
 * GetBytes writes the first register and then the second as big-endian bytes, permutes them in
 * place with Reorder, and the To methods read the result big-endian. ToRegisters takes the
 * opposite path: it writes the float's bits big-endian, applies the same permutation and splits
 * the bytes into two registers.
 */
using System;
using System.Buffers.Binary;

namespace Renvatec.Protocol;

public static class RegisterCodec
{
    public static float ToSingle(ReadOnlySpan<ushort> registers, ByteOrder order)
        => BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32BigEndian(GetBytes(registers, order)));

    public static int ToInt32(ReadOnlySpan<ushort> registers, ByteOrder order)
        => BinaryPrimitives.ReadInt32BigEndian(GetBytes(registers, order));

    public static ushort[] ToRegisters(float value, ByteOrder order)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, BitConverter.SingleToInt32Bits(value));
        Reorder(bytes, Inverse(order));
        return [BinaryPrimitives.ReadUInt16BigEndian(bytes),
            BinaryPrimitives.ReadUInt16BigEndian(bytes[2..])];
    }

    private static byte[] GetBytes(ReadOnlySpan<ushort> registers, ByteOrder order)
    {
        // Only the first two registers are used; any extra ones are ignored.
        if (registers.Length < 2) throw new ArgumentException("Two registers are required.", nameof(registers));
        byte[] bytes = new byte[4];
        BinaryPrimitives.WriteUInt16BigEndian(bytes, registers[0]);
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(2), registers[1]);
        Reorder(bytes, order);
        return bytes;
    }

    // Register selection order is symmetric for ABCD, CDAB, BADC and DCBA.
    private static ByteOrder Inverse(ByteOrder order) => order;

    private static void Reorder(Span<byte> bytes, ByteOrder order)
    {
        Span<byte> source = stackalloc byte[4];
        // The bytes are overwritten while being read, so the permutation draws from this copy.
        bytes.CopyTo(source);
        // Output byte i takes source byte map[i]; for example, Cdab turns 12 34 56 78 into 56 78
        // 12 34.
        ReadOnlySpan<int> map = order switch
        {
            ByteOrder.Abcd => [0, 1, 2, 3],
            ByteOrder.Badc => [1, 0, 3, 2],
            ByteOrder.Cdab => [2, 3, 0, 1],
            ByteOrder.Dcba => [3, 2, 1, 0],
            _ => throw new ArgumentOutOfRangeException(nameof(order))
        };
        for (int i = 0; i < 4; i++) bytes[i] = source[map[i]];
    }
}
