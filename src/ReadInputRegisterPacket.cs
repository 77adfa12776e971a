namespace Garvevex.Modbus
{
  /// <summary>
  /// The packet a master sends to a slave to read a bunch of input registers on that slave.
  /// </summary>
  public class ReadInputRegisterPacket : Packet
  {
    /// <summary>
    /// Creates a packet with a default target slave ID of 0.
    /// </summary>
    public ReadInputRegisterPacket()
    {
      // The address stays 0, the function code is 4, and Protocol is RTU from the base
      // constructor.
      data = new byte[2];
      data[1] = (byte)EFunctionCodes.READ_INPUT_REGISTERS;
    }

    /// <summary>
    /// Creates a packet with a target slave ID as specified.
    /// </summary>
    /// <param name="DeviceID"></param>
    public ReadInputRegisterPacket(int DeviceID)
    {
      data = new byte[2];
      data[0] = (byte)DeviceID;
      data[1] = (byte)EFunctionCodes.READ_INPUT_REGISTERS;
    }
  }
}
