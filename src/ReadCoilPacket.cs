namespace Garvevex.Modbus
{
  /// <summary>
  /// The packet a master sends to a slave to read the state of coils on that slave.
  /// </summary>
  public class ReadCoilPacket : Packet
  {
    /// <summary>
    /// Creates a packet with a default target slave ID of 0.
    /// </summary>
    public ReadCoilPacket()
    {
      // The base constructor has already run, leaving Protocol as RTU; this replaces data with
      // address 0 and function code 1.
      data = new byte[2];
      data[1] = (byte)EFunctionCodes.READ_COIL_STATUS;
    }

    /// <summary>
    /// Creates a packet with a target slave ID as specified.
    /// </summary>
    /// <param name="DeviceID"></param>
    public ReadCoilPacket(int DeviceID)
    {
      data = new byte[2];
      data[0] = (byte)DeviceID;
      data[1] = (byte)EFunctionCodes.READ_COIL_STATUS;
    }
  }

  /// <summary>
  /// The response a slave sends to a master that requests
  /// the state of coils.
  /// </summary>
  public class ReadCoilResponsePacket : Packet
  {
    public int GetCoilState(int idx)
    {
      try
      {
        // Coil bits start at byte 3, after address, function and byte count, lowest bit first: idx
        // 10 is byte 4, mask 0x04.
        int byteIndex = (idx / 8) + 3;
        int value = 0x0001 << (idx % 8);
        int actualValue = data[byteIndex];

        return (value & actualValue) > 0 ? 1 : 0;
      }
      catch
      {
        // Any failure, such as idx pointing past the end of data, is reported as a
        // ModbusException.
        throw new ModbusException("Response missing requested coil");
      }
    }
  }
}
