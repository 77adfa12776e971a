namespace Garvevex.Modbus
{
  /// <summary>
  /// The packet a master sends to a slave to write a single coil on that slave.
  /// </summary>
  public class WriteSingleCoilPacket : Packet
  {
    /// <summary>
    /// Creates a packet with a default target slave ID of 0.
    /// </summary>
    public WriteSingleCoilPacket()
    {
      // The address stays 0, the function code is 5, and Protocol is RTU from the base
      // constructor.
      data = new byte[2];
      data[1] = (byte)EFunctionCodes.WRITE_SINGLE_COIL;
    }

    /// <summary>
    /// Creates a packet with a target slave ID as specified.
    /// </summary>
    /// <param name="DeviceID"></param>
    public WriteSingleCoilPacket(int DeviceID)
    {
      data = new byte[2];
      data[0] = (byte)DeviceID;
      data[1] = (byte)EFunctionCodes.WRITE_SINGLE_COIL;
    }
  }
}
