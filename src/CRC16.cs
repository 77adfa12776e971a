namespace Garvevex.Modbus
{
  /// <summary>
  /// The CRC-16 that ends every Modbus RTU frame.
  /// </summary>
  public class CRC16
  {
    /// <summary>
    /// Sets crc to the CRC of data[0..count). The value passed in is not used: every frame starts
    /// from 0xFFFF, so callers pass 0. The result goes on the line low byte first, so 01 03 00 00
    /// 00 01 gives 0x0A84, sent as 84 0A.
    /// </summary>
    public static void CRCBlock(ref ushort crc, byte[] data, int count)
    {
      crc = 0xFFFF;

      for (int i = 0; i < count; i++)
      {
        crc ^= data[i];

        for (int bit = 0; bit < 8; bit++)
        {
          // The polynomial is 0x8005 bit-reversed, since Modbus shifts the low bit out first.
          if ((crc & 0x0001) != 0)
          {
            crc = (ushort)((crc >> 1) ^ 0xA001);
          }
          else
          {
            crc >>= 1;
          }
        }
      }
    }
  }
}
