/*
 * Builds validated Modbus requests, turns them into ASCII, RTU or TCP frames, and checks and
 * unpacks the matching reply. The Create* methods enforce unit-ID and quantity limits and pack
 * write data. EncodePdu lays out the function-specific body, and each Encode* method wraps it in
 * its own header and checksum. Each Decode* method checks its envelope and passes the unit ID and
 * PDU to DecodeResponse, which compares them with the original request. The request that was
 * encoded must therefore also be passed to decode.
 */
using System.Buffers.Binary;
using System.Text;

namespace Renvatec.Protocol;

public static class ModbusCodec
{
    public static byte[] EncodeAscii(ModbusRequest request)
    {
        var pdu = EncodePdu(request);
        var data = new byte[pdu.Length + 2];
        data[0] = request.UnitId;
        pdu.CopyTo(data, 1);
        // The LRC covers only the unit ID and the PDU; the ':' and CRLF added below fall outside
        // it.
        data[^1] = ComputeLrc(data.AsSpan(0, data.Length - 1));
        // Convert.ToHexString writes uppercase pairs, so a 5-byte read PDU becomes 7 bytes, or 14
        // hex characters between ':' and CRLF.
        return Encoding.ASCII.GetBytes(":" + Convert.ToHexString(data) + "\r\n");
    }

    public static ModbusResponse DecodeAsciiResponse(ModbusRequest request, ReadOnlySpan<byte> frame)
    {
        // The 11-character minimum is ':' plus 8 hex digits plus CRLF: 4 bytes for unit, function,
        // one byte and LRC. The 513-character maximum limits the hex payload to 255 bytes.
        if (frame.Length is < 11 or > 513 || frame[0] != 0x3a || frame[^2] != 13 || frame[^1] != 10)
            throw new ModbusProtocolException("ASCII response must be a complete frame of at most 513 characters, terminated by CRLF.");
        var hex = Encoding.ASCII.GetString(frame[1..^2]);
        byte[] data;
        // FromHexString rejects odd lengths and non-hex characters, and its FormatException is
        // rethrown as ModbusProtocolException.
        try { data = Convert.FromHexString(hex); } catch (FormatException exception) { throw new ModbusProtocolException("Invalid ASCII hexadecimal payload: " + exception.Message); }
        if (data.Length < 4) throw new ModbusProtocolException("ASCII response is too short.");
        if (ComputeLrc(data.AsSpan(0, data.Length - 1)) != data[^1]) throw new ModbusProtocolException("Invalid ASCII LRC.");
        return DecodeResponse(request, data[0], data.AsSpan(1, data.Length - 2));
    }

    /// <summary>
    /// Adds bytes with 8-bit wraparound and returns the two's complement, so the checked bytes plus
    /// the LRC sum to zero mod 256. For bytes 01 03 the sum is 0x04 and the LRC is 0xFC.
    /// </summary>
    private static byte ComputeLrc(ReadOnlySpan<byte> bytes)
    {
        byte sum = 0;
        foreach (var value in bytes)
            sum += value;
        return (byte)-sum;
    }
    public static ModbusRequest CreateRead(byte unitId, ModbusFunction function, ushort address, ushort quantity)
    {
        if (function is not (ModbusFunction.ReadCoils or ModbusFunction.ReadDiscreteInputs or ModbusFunction.ReadHoldingRegisters or ModbusFunction.ReadInputRegisters))
            throw new ArgumentOutOfRangeException(nameof(function));
        ValidateUnitId(unitId, allowBroadcast: false);
        // Bit reads allow 1 to 2000 items and register reads 1 to 125. Unit 0 is refused here,
        // whereas the write builders accept it.
        var maximum = function is ModbusFunction.ReadCoils or ModbusFunction.ReadDiscreteInputs ? 2000 : 125;
        if (quantity == 0 || quantity > maximum) throw new ArgumentOutOfRangeException(nameof(quantity));
        return new ModbusRequest(unitId, function, address, quantity, []);
    }

    public static ModbusRequest CreateWriteSingleCoil(byte unitId, ushort address, bool value)
    {
        ValidateUnitId(unitId, allowBroadcast: true);
        // ON is sent as FF00 and OFF as 0000.
        return new ModbusRequest(unitId, ModbusFunction.WriteSingleCoil, address, 1, value ? [0xff, 0x00] : [0x00, 0x00]);
    }

    public static ModbusRequest CreateWriteSingleRegister(byte unitId, ushort address, ushort value)
    {
        ValidateUnitId(unitId, allowBroadcast: true);
        var data = new byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(data, value);
        return new ModbusRequest(unitId, ModbusFunction.WriteSingleRegister, address, 1, data);
    }

    public static ModbusRequest CreateWriteMultipleCoils(byte unitId, ushort address, IReadOnlyList<bool> values)
    {
        ValidateUnitId(unitId, allowBroadcast: true);
        ArgumentNullException.ThrowIfNull(values);
        if (values.Count is > 1968 or 0) throw new ArgumentOutOfRangeException(nameof(values));
        // Coils are packed eight per byte, least significant bit first: 10 values need 2 bytes,
        // and value 9 sets bit 1 of byte 1.
        var data = new byte[(values.Count + 7) / 8];
        for (var i = 0; i < values.Count; i++)
            if (values[i]) data[i / 8] |= (byte)(1 << i % 8);
        return new ModbusRequest(unitId, ModbusFunction.WriteMultipleCoils, address, checked((ushort)values.Count), data);
    }

    public static ModbusRequest CreateWriteMultipleRegisters(byte unitId, ushort address, IReadOnlyList<ushort> values)
    {
        ValidateUnitId(unitId, allowBroadcast: true);
        ArgumentNullException.ThrowIfNull(values);
        // 123 registers make 246 data bytes, so the byte count that EncodePdu writes fits in one
        // byte.
        if (values.Count is > 123 or 0) throw new ArgumentOutOfRangeException(nameof(values));
        var data = new byte[values.Count * 2];
        for (var i = 0; i < values.Count; i++)
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(i * 2), values[i]);
        return new ModbusRequest(unitId, ModbusFunction.WriteMultipleRegisters, address, checked((ushort)values.Count), data);
    }
    public static byte[] EncodePdu(ModbusRequest request)
    {
        // Reads and single writes share a fixed 5-byte layout: function, address, then either the
        // quantity or the two value bytes.
        if (!request.IsWrite || request.Function is ModbusFunction.WriteSingleCoil or ModbusFunction.WriteSingleRegister)
        {
            var frame = new byte[5];
            frame[0] = (byte)request.Function;
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(1), request.Address);
            if (request.IsWrite)
            {
                if (request.Data.Length != 2) throw new ArgumentException("Single write requires two data bytes.");
                request.Data.CopyTo(frame, 3);
            }
            else BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(3), request.Quantity);
            return frame;
        }

        // The limits are checked again here because a ModbusRequest can be built directly, without
        // the Create* helpers.
        var maximumQuantity = request.Function == ModbusFunction.WriteMultipleCoils ? 1968 : 123;
        if (request.Quantity == 0 || request.Quantity > maximumQuantity) throw new ArgumentOutOfRangeException(nameof(request.Quantity));
        // 10 coils need (10+7)/8 = 2 bytes and 5 registers need 10, so a 10-coil PDU is 6 + 2 = 8
        // bytes.
        var expectedBytes = request.Function == ModbusFunction.WriteMultipleCoils ? (request.Quantity + 7) / 8 : request.Quantity * 2;
        if (request.Data.Length != expectedBytes) throw new ArgumentException("Write data length does not match quantity.");
        var pdu = new byte[6 + request.Data.Length];
        pdu[0] = (byte)request.Function;
        BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(1), request.Address);
        BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(3), request.Quantity);
        pdu[5] = checked((byte)request.Data.Length);
        request.Data.CopyTo(pdu, 6);
        return pdu;
    }

    public static byte[] EncodeRtu(ModbusRequest request)
    {
        var pdu = EncodePdu(request);
        var frame = new byte[pdu.Length + 3];
        frame[0] = request.UnitId;
        pdu.CopyTo(frame, 1);
        var crc = Crc16.Compute(frame.AsSpan(0, frame.Length - 2));
        // The CRC is stored low byte first, then high byte.
        frame[^2] = (byte)crc;
        frame[^1] = (byte)(crc >> 8);
        return frame;
    }

    public static byte[] EncodeTcp(ModbusRequest request, ushort transactionId)
    {
        var pdu = EncodePdu(request);
        var frame = new byte[pdu.Length + 7];
        BinaryPrimitives.WriteUInt16BigEndian(frame, transactionId);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(2), 0);
        // The length counts the unit ID plus the PDU, so a 5-byte read PDU gives 6.
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), checked((ushort)(pdu.Length + 1)));
        frame[6] = request.UnitId;
        pdu.CopyTo(frame, 7);
        return frame;
    }

    public static ModbusResponse DecodeRtuResponse(ModbusRequest request, ReadOnlySpan<byte> frame)
    {
        // Byte 0 is the unit ID and the last two bytes are the CRC, so the PDU is whatever lies
        // between them.
        if (!Crc16.IsValid(frame)) throw new ModbusProtocolException("Invalid RTU CRC.");
        return DecodeResponse(request, frame[0], frame[1..^2]);
    }

    public static ModbusResponse DecodeTcpResponse(ModbusRequest request, ushort transactionId, ReadOnlySpan<byte> frame)
    {
        // Nine bytes is the 7-byte header plus the 2-byte minimum PDU that DecodeResponse accepts.
        if (frame.Length < 9) throw new ModbusProtocolException("TCP response is too short.");
        if (BinaryPrimitives.ReadUInt16BigEndian(frame) != transactionId) throw new ModbusProtocolException("Transaction ID mismatch.");
        if (BinaryPrimitives.ReadUInt16BigEndian(frame[2..]) != 0) throw new ModbusProtocolException("Protocol ID must be zero.");
        // The length field must equal the number of bytes after it. A 2-register read reply has a
        // 6-byte PDU, a length of 7 and a 13-byte frame.
        if (BinaryPrimitives.ReadUInt16BigEndian(frame[4..]) != frame.Length - 6) throw new ModbusProtocolException("MBAP length mismatch.");
        return DecodeResponse(request, frame[6], frame[7..]);
    }

    private static ModbusResponse DecodeResponse(ModbusRequest request, byte unitId, ReadOnlySpan<byte> pdu)
    {
        if (unitId != request.UnitId) throw new ModbusProtocolException("Unit ID mismatch.");
        if (pdu.Length < 2) throw new ModbusProtocolException("PDU is too short.");
        // A device exception echoes the function code with the high bit set, followed by the
        // exception code. It is returned as a response with IsException true, not thrown.
        if (pdu[0] == ((byte)request.Function | 0x80))
            return new ModbusResponse(unitId, request.Function, [], (ModbusExceptionCode)pdu[1]);
        if (pdu[0] != (byte)request.Function) throw new ModbusProtocolException("Function code mismatch.");

        if (request.IsWrite)
        {
            if (pdu.Length != 5) throw new ModbusProtocolException("Write response length is invalid.");
            var address = BinaryPrimitives.ReadUInt16BigEndian(pdu[1..]);
            var valueOrQuantity = BinaryPrimitives.ReadUInt16BigEndian(pdu[3..]);
            // Single writes echo the written value and multiple writes echo the quantity, so the
            // expected second word depends on the function.
            var expected = request.Function is ModbusFunction.WriteSingleCoil or ModbusFunction.WriteSingleRegister
                ? BinaryPrimitives.ReadUInt16BigEndian(request.Data)
                : request.Quantity;
            if (address != request.Address || valueOrQuantity != expected)
                throw new ModbusProtocolException("Write echo mismatch.");
            return new ModbusResponse(unitId, request.Function, pdu[1..].ToArray(), null);
        }

        var expectedBytes = request.Function is ModbusFunction.ReadCoils or ModbusFunction.ReadDiscreteInputs
            ? (request.Quantity + 7) / 8
            : request.Quantity * 2;
        // The byte count must match the request, and the PDU must hold exactly that many bytes
        // after it. For example, 10 coils expect a count of 2 and a 4-byte PDU.
        if (pdu[1] != expectedBytes || pdu.Length != expectedBytes + 2)
            throw new ModbusProtocolException("Read byte count mismatch.");
        return new ModbusResponse(unitId, request.Function, pdu[2..].ToArray(), null);
    }

    private static void ValidateUnitId(byte unitId, bool allowBroadcast)
    {
        // Unit IDs above 247 are always rejected; 0 passes only when broadcast is allowed.
        if ((!allowBroadcast && unitId == 0) || unitId > 247) throw new ArgumentOutOfRangeException(nameof(unitId));
    }
}
