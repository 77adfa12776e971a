namespace Garvevex.Modbus
{
  /// <summary>
  /// The packet a master sends to a slave to read a bunch of holding registers on that slave.
  /// </summary>
  public class ReadHoldingRegisterPacket : Packet
  {
    /// <summary>
    /// Creates a packet with a default target slave ID of 0.
    /// </summary>
    public ReadHoldingRegisterPacket()
    {
      // Protocol stays RTU from the base constructor; the address is 0 and the function code 3.
      data = new byte[2];
      data[1] = (byte)EFunctionCodes.READ_HOLDING_REGISTERS;
    }

    /// <summary>
    /// Creates a packet with a target slave ID as specified.
    /// </summary>
    /// <param name="DeviceID"></param>
    public ReadHoldingRegisterPacket(int DeviceID)
    {
      data = new byte[2];
      data[0] = (byte)DeviceID;
      data[1] = (byte)EFunctionCodes.READ_HOLDING_REGISTERS;
    }
  }

  /// <summary>
  /// The response a slave sends to a master that requests
  /// the state of registers.
  /// </summary>
  public class ReadRegisterResponsePacket : Packet
  {
    public ushort GetRegister(int idx)
    {
      try
      {
        // Register values start at byte 3, two bytes each, high byte first; idx 2 reads bytes 7
        // and 8.
        int byteIndex = (idx * 2) + 3;

        return GetUINT16(byteIndex);
      }
      catch
      {
        // Any read past the end of data is reported as a ModbusException.
        throw new ModbusException("Response missing requested register");
      }
    }
  }
}
