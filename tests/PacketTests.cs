/*
 * Tests how Modbus packets are built and checked. A shared read request gets a CRC, is converted
 * to ASCII with an LRC, and a reply is converted back to RTU. Exception replies are mapped to
 * names, and reads past the data end throw ModbusException.
 */
using Garvevex.Modbus;
using Xunit;

// The timing of the links below matters (RTU frames end on a quiet gap), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PacketTests
{
  static Packet ReadRequest()
  {
    Packet packet = new ReadHoldingRegisterPacket(1);
    packet.AddUINT16(0);
    packet.AddUINT16(1);
    return packet;
  }

  [Fact]
  public void CrcIsAppendedLowByteFirstAndChecked()
  {
    Packet packet = ReadRequest();
    packet.AddCRC();

    // The bytes are unit 1, function 3, start address 0 and count 1, with the CRC's low byte 0x84
    // before its high byte 0x0A.
    Assert.Equal(new byte[] { 1, 3, 0, 0, 0, 1, 0x84, 0x0A }, packet.data);
    Assert.True(packet.IsValidRC());
    packet.data[3] = 9;
    Assert.False(packet.IsValidRC());
  }

  [Fact]
  public void AsciiFramesCarryAnLrcAndConvertBack()
  {
    Packet request = ReadRequest();
    request.AddCRC();
    request.ConvertToASCII();
    // The ASCII frame drops the CRC; its LRC is the two's complement of 1+3+0+0+0+1=5, which is
    // FB.
    Assert.Equal(":010300000001FB\r\n", System.Text.Encoding.ASCII.GetString(request.data));

    ReadRegisterResponsePacket reply = new ReadRegisterResponsePacket();
    // The bytes 01+03+02+12+34 sum to 0x4C, and 0x100-0x4C gives the LRC B4.
    reply.AddString(":0103021234B4\r\n");
    // Protocol is set after the text is added, so IsValidRC checks the LRC.
    reply.Protocol = EProtocols.ASCII;
    Assert.True(reply.IsValidRC());
    reply.ConvertToRTU();
    Assert.Equal(EProtocols.RTU, reply.Protocol);
    Assert.True(reply.IsValidRC());
    Assert.Equal(0x1234, reply.GetRegister(0));

    reply.data[3] = (byte)'9';
    reply.Protocol = EProtocols.ASCII;
    Assert.False(reply.IsValidRC());
  }

  [Fact]
  public void ExceptionRepliesAreNamed()
  {
    // 0x83 is function 3 with the high bit set, and the exception code follows in data[2].
    Packet reply = new Packet(1, (EFunctionCodes)0x83);
    reply.AddUINT8(2);
    reply.AddCRC();
    Assert.True(reply.IsException());
    Assert.Equal("Illegal data address", reply.Exception());
    // Code 7 is a negative acknowledge, 9 is not a Modbus code, and 10 and 11 are the gateway codes.
    reply.data[2] = 7;
    Assert.Equal("Negative acknowledge", reply.Exception());
    reply.data[2] = 9;
    Assert.Equal("Unknown exception code", reply.Exception());
    reply.data[2] = 11;
    Assert.Equal("Gateway target device failed to respond", reply.Exception());

    Packet normal = ReadRequest();
    normal.AddCRC();
    Assert.False(normal.IsException());
    Assert.Equal("", normal.Exception());
  }

  [Fact]
  public void ReadingPastTheReplyThrowsModbusException()
  {
    ReadRegisterResponsePacket registers = new ReadRegisterResponsePacket();
    registers.AddData(new byte[] { 1, 3, 2, 0x12, 0x34 });
    registers.AddCRC();
    Assert.Equal(0x1234, registers.GetRegister(0));
    Assert.Throws<ModbusException>(() => registers.GetRegister(5));

    ReadCoilResponsePacket coils = new ReadCoilResponsePacket();
    // Byte count 1 and 0x05 set bits 0 and 2, so coil 2 reads 1, coil 1 reads 0, and coil 40 lies
    // past the data.
    coils.AddData(new byte[] { 1, 1, 1, 0x05 });
    coils.AddCRC();
    Assert.Equal(1, coils.GetCoilState(2));
    Assert.Equal(0, coils.GetCoilState(1));
    Assert.Throws<ModbusException>(() => coils.GetCoilState(40));
  }
}
