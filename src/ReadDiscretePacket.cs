namespace Garvevex.Modbus
{
  /// <summary>
  /// The packet a master sends to a slave to read the state of discretes on that slave.
  /// </summary>
  public class ReadDiscretePacket : Packet
  {
    /// <summary>
    /// Creates a packet with a default target slave ID of 0.
    /// </summary>
    public ReadDiscretePacket()
    {
      // Protocol stays RTU from the base constructor; the address is 0 and the function code 2.
      data = new byte[2];
      data[1] = (byte)EFunctionCodes.READ_INPUT_STATUS;
    }

    /// <summary>
    /// Creates a packet with a target slave ID as specified.
    /// </summary>
    /// <param name="DeviceID"></param>
    public ReadDiscretePacket(int DeviceID)
    {
      data = new byte[2];
      data[0] = (byte)DeviceID;
      data[1] = (byte)EFunctionCodes.READ_INPUT_STATUS;
    }
  }

  /// <summary>
  /// The response a slave sends to a master that requests
  /// the state of discretes.
  /// </summary>
  public class ReadDiscreteResponsePacket : Packet
  {
    public int GetDiscreteState(int idx)
    {
      try
      {
        // Discrete bits start at byte 3, after address, function and byte count, lowest bit first:
        // idx 9 reads byte 4 with mask 0x02.
        int byteIndex = (idx / 8) + 3;
        int value = 0x0001 << (idx % 8);
        int actualValue = data[byteIndex];

        return (value & actualValue) > 0 ? 1 : 0;
      }
      catch
      {
        // An index past the end of data is reported as a ModbusException instead of
        // IndexOutOfRangeException.
        throw new ModbusException("Response missing requested discrete");
      }
    }
  }
}
