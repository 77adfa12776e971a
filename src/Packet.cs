using System;
using System.Collections.Generic;
using System.Text;

namespace Garvevex.Modbus
{
  /// <summary>
  /// Contains data packet for modbus.
  /// </summary>
  public class Packet
  {
    /// <summary>
    /// The packet.
    /// </summary>
    public byte[] data;

    /// <summary>
    /// Whether this packet was to be sent via ASCII or RTU.
    /// </summary>
    public EProtocols Protocol;

    /// <summary>
    /// Creates an empty RTU packet.
    /// </summary>
    public Packet()
    {
      // Starting empty lets the first AddData call take the caller's array directly.
      data = new byte[0];
      Protocol = EProtocols.RTU;
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="DeviceID"></param>
    /// <param name="FunctionCode"></param>
    public Packet(int DeviceID, EFunctionCodes FunctionCode)
    {
      // Byte 0 is the slave address and byte 1 the function code; DeviceID keeps only its low 8
      // bits, so 300 becomes 44.
      data = new byte[2];
      data[0] = (byte)DeviceID;
      data[1] = (byte)FunctionCode;
      Protocol = EProtocols.RTU;
    }

    /// <summary>
    /// You need to be duplicate because we may convert
    /// this packet from ASCII to RTU or vice versa,
    /// in which case we do not want both packets 
    /// to be the same instance.
    /// </summary>
    /// <param name="otherPacket"></param>
    public Packet(Packet otherPacket)
    {
      // Only the array reference is copied. Conversions assign a new array, so this packet keeps
      // the old bytes then, but in-place edits such as setting SlaveAddress show in both.
      data = otherPacket.data;
      Protocol = otherPacket.Protocol;
    }

    /// <summary>
    /// Target slave address.
    /// </summary>
    public byte SlaveAddress
    {
      // Needs at least one byte; on an empty packet this throws IndexOutOfRangeException.
      get { return data[0]; }

      set { data[0] = value; }
    }

    /// <summary>
    /// Functoin code. This determines the type of packet.
    /// </summary>
    public byte FunctionCode
    {
      get { return data[1]; }
      set { data[1] = value; }
    }

    /// <summary>
    /// Add eight bits.
    /// </summary>
    /// <param name="by"></param>
    public void AddUINT8(byte by)
    {
      byte[] value = new byte[] { by };

      AddData(value);
    }

    /// <summary>
    /// Add sixteen bits.
    /// </summary>
    /// <param name="us"></param>
    public void AddUINT16(ushort us)
    {
      byte[] data1 = BitConverter.GetBytes(us);
      // Swapping puts the high byte first on a little-endian host, so 0x1234 is added as 0x12,
      // 0x34.
      byte[] data2 = new byte[] { data1[1], data1[0] };

      AddData(data2);
    }

    /// <summary>
    /// Add a bunch of bytes.
    /// </summary>
    /// <param name="s"></param>
    public void AddString(string s)
    {
      // The ASCII encoding turns any character outside 7-bit ASCII into '?'.
      Encoding encoding = System.Text.Encoding.ASCII;

      AddData(encoding.GetBytes(s));
    }

    /// <summary>
    /// Add the calculated CRC for the entire packet.
    /// </summary>
    public void AddCRC()
    {
      ushort crc = 0;

      // The CRC covers every byte present so far and is appended in BitConverter order; IsValidRC
      // reads it back in the same order.
      CRC16.CRCBlock(ref crc, data, data.Length);

      byte[] data1 = BitConverter.GetBytes(crc);

      AddData(data1);
    }

    /// <summary>
    /// Add the calculated LRC for the entire packet
    /// </summary>
    public void AddLRC()
    {
      // Starts at index 1 to skip the ':' and covers the hex pairs up to the end; ":0103" sums
      // 0x01 + 0x03 = 4, giving an LRC of 0xFC, added as "FC".
      byte result = CalculateLRC(data, 1, data.Length - 1);

      byte[] ascii = ByteToAscii(result);

      AddData(ascii);
    }

    /// <summary>
    /// Add data passed in.
    /// </summary>
    /// <param name="newData"></param>
    public void AddData(byte[] newData)
    {
      // If our data is empty, we don't need to do any copying,
      // just grab the array.
      if (data.Length == 0)
      {
        // The caller's array is adopted without a copy, so later changes to it also change this
        // packet.
        data = newData;
        return;
      }

      // Every append allocates a new array and copies all existing bytes.
      byte[] dataCopy = new byte[data.Length];

      data.CopyTo(dataCopy, 0);

      // Reallocate the 'data' array so that it
      // can hold both old data and the new data.
      data = new byte[newData.Length + dataCopy.Length];

      // Copy old data.
      dataCopy.CopyTo(data, 0);

      // Add new data.
      newData.CopyTo(data, dataCopy.Length);
    }

    /// <summary>
    /// Add data passed in.
    /// </summary>
    /// <param name="newData"></param>
    public void AddData(byte[] newData, int count)
    {
      if (data.Length == 0)
      {
        // newData must hold at least count bytes.
        data = new byte[count];

        for (int i = 0; i < count;i++)
        {
          data[i] = newData[i];
        }

        return;
      }

      byte[] dataCopy = new byte[data.Length];

      data.CopyTo(dataCopy, 0);

      // Reallocate the 'data' array so that it
      // can hold both old data and the new data.
      data = new byte[count + dataCopy.Length];

      // Copy old data.
      dataCopy.CopyTo(data, 0);

      // Add new data.
      for (int i = dataCopy.Length; i < data.Length;i++)
      {
        data[i] = newData[i - dataCopy.Length];
      }
    }

    /// <summary>
    /// Add data passed in.
    /// </summary>
    /// <param name="newData"></param>
    public void AddData(byte[] newData, int idx, int count)
    {
      if (data.Length == 0)
      {
        // Reads newData from idx to idx + count - 1; both ends must lie inside the array.
        data = new byte[count];

        for (int i = 0; i < count; i++)
        {
          data[i] = newData[i + idx];
        }

        return;
      }

      byte[] dataCopy = new byte[data.Length];

      data.CopyTo(dataCopy, 0);

      // Reallocate the 'data' array so that it
      // can hold both old data and the new data.
      data = new byte[count + dataCopy.Length];

      // Copy old data.
      dataCopy.CopyTo(data, 0);

      // Add new data.
      for (int i = dataCopy.Length; i < data.Length; i++)
      {
        data[i] = newData[i - dataCopy.Length + idx];
      }
    }

    /// <summary>
    /// Convert two bytes to a UINT16.
    /// </summary>
    /// <param name="idx"></param>
    /// <returns></returns>
    public ushort GetUINT16(int idx)
    {
      // Reads big-endian: on a little-endian host, bytes 0x12, 0x34 at idx give 0x1234. idx + 1
      // must be inside data.
      byte[] converter = new byte[2];

      converter[1] = data[idx];
      converter[0] = data[idx + 1];

      return BitConverter.ToUInt16(converter, 0);
    }

    /// <summary>
    /// Verify whether the CRC stored is valid.
    /// A modbus response to a write request will have the
    /// CRC calculated, but not added to the packet,
    /// because it's not needed.
    /// </summary>
    /// <returns></returns>
    public bool IsValidRC()
    {
      // An ASCII frame is ':', hex pairs, two LRC characters, then CR LF; 9 is the shortest with
      // address, function, LRC and CR LF.
      if (Protocol == EProtocols.ASCII)
      {
        if (data.Length >= 9)
        {
          // Data.Length - 5 is the exclusive end of the hex pairs, just before the two LRC
          // characters at Length - 4 and Length - 3.
          byte result = CalculateLRC(data, 1, data.Length - 5);
          byte[] ascii = ByteToAscii(result);

          if (ascii[0] == data[data.Length - 4] &&
            ascii[1] == data[data.Length - 3])
          {
            return true;
          }
        }
      }
      else if (Protocol == EProtocols.RTU)
      {
        // Four bytes is the shortest RTU frame: address, function and a two-byte CRC.
        if (data.Length >= 4)
        {
          ushort result = 0;
          CRC16.CRCBlock(ref result, data, data.Length - 2);

          // The stored CRC is read in the same byte order AddCRC wrote it.
          ushort checksum = BitConverter.ToUInt16(data, data.Length - 2);

          if (result == checksum)
          {
            return true;
          }
          else
          {
            System.Diagnostics.Trace.WriteLine("Expected CRC 0x" + result.ToString("X2") + ", got 0x" + checksum.ToString("X2"));
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Indicates whether this packet is an exception packet.
    /// </summary>
    /// <returns></returns>
    public bool IsException()
    {
      // An exception reply has at least five bytes (address, function, code, two CRC bytes) and
      // the high bit set in the function byte.
      if (data.Length >= 5)
      {
        if (data[1] >= 128)
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Returns text for an exception packet.
    /// </summary>
    /// <returns></returns>
    public string Exception()
    {
      if (IsException())
      {
        // Byte 2 holds the exception code; codes other than 1 to 8, 10 and 11 give "Unknown exception
        // code", and a packet that is not an exception returns an empty string.
        switch (data[2])
        {
          case 1:
            {
              return "Illegal function";
            }

          case 2:
            {
              return "Illegal data address";
            }

          case 3:
            {
              return "Illegal data value";
            }

          case 4:
            {
              return "Slave device failure";
            }

          case 5:
            {
              return "Acknowledge";
            }

          case 6:
            {
              return "Slave device busy";
            }

          case 7:
            {
              return "Negative acknowledge";
            }

          case 8:
            {
              return "Memory parity error";
            }

          case 10:
            {
              return "Gateway path unavailable";
            }

          case 11:
            {
              return "Gateway target device failed to respond";
            }

          default:
            {
              return "Unknown exception code";
            }
        }
      }

      return "";
    }

    /// <summary>
    /// Converts a RTU packet to ASCII.
    /// Must be a request packet BEFORE conversion.
    /// </summary>
    public void ConvertToASCII()
    {
      if (Protocol == EProtocols.RTU)
      {
        // Expects an RTU frame ending in two CRC bytes, which are dropped; n bytes give ':' plus
        // 2(n - 2) hex characters, so an 8-byte frame gives 13 bytes before LRC and CR LF.
        byte[] newData = new byte[(data.Length * 2) - 3];
        newData[0] = (byte)':';

        ByteToAscii(data[0]).CopyTo(newData, 1);
        ByteToAscii(data[1]).CopyTo(newData, 3);
        
        for (int i = 0; i < data.Length - 4; i++)
        {
          ByteToAscii(data[i + 2]).CopyTo(newData, (i * 2) + 5);
        }

        data = newData;
        // The LRC must be added before CR LF because AddLRC reads everything from index 1 to the
        // end.
        AddLRC();

        newData = new byte[2];
        newData[0] = (byte)'\r';
        newData[1] = (byte)'\n';

        AddData(newData);

        Protocol = EProtocols.ASCII;
      }
    }

    /// <summary>
    /// Converts an ASCII packet to RTU.
    /// Must be a response packet BEFORE conversion.
    /// </summary>
    public void ConvertToRTU()
    {
      if (Protocol == EProtocols.ASCII)
      {
        // Removes ':', the two LRC characters and CR LF, then halves; a 17-byte frame decodes to 6
        // bytes.
        byte[] newData = new byte[(data.Length - 5) / 2];
        
        for (int i = 0; i < newData.Length; i++)
        {
          newData[i] = AsciiToByte(data, (i * 2) + 1);
        }

        data = newData;
        // A fresh CRC is appended so the decoded bytes have the RTU layout.
        AddCRC();

        Protocol = EProtocols.RTU;
      }
    }

    /// <summary>
    /// Returns a hexadecimal representation of this packet.
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
      StringBuilder builder = new StringBuilder();

      foreach (byte by in data)
      {
        builder.Append(" 0x");

        // Single-digit values get a leading zero, so 0x0A prints as " 0x0A"; every byte, including
        // the first, is preceded by a space.
        if (by.ToString("X").Length == 1)
        {
          builder.Append("0");
        }

        builder.Append(by.ToString("X"));
      }

      return builder.ToString();
    }

    /// <summary>
    /// Count is compared with i as the exclusive end position, not as a length. Byte pairs are
    /// summed modulo 256 and then negated in two's complement: a sum of 0x04 gives 0xFC, and a sum
    /// of 0 gives 0.
    /// </summary>
    public static byte CalculateLRC(byte[] ascii, int idx, int count)
    {
      byte result = 0;

      for (int i = idx; i < count; i += 2)
      {
        result += Packet.AsciiToByte(ascii, i);
      }

      result ^= 0xFF;
      result++;

      return result;
    }

    /// <summary>
    /// Accepts upper- and lower-case hex; any other character counts as 0 for its nibble, so "1G"
    /// gives 0x10.
    /// </summary>
    public static byte AsciiToByte(byte[] ascii, int idx)
    {
      byte b;

      byte result = 0;

      //convert hi nibble
      b = ascii[idx];

      if ((b >= (byte)'0') && (b <= (byte)'9'))
      {
        result = (byte)(b - '0');
      }
      else if ((b >= (byte)'A') && (b <= (byte)'F'))
      {
        result = (byte)(b - 'A' + 10);
      }
      else if ((b >= (byte)'a') && (b <= (byte)'f'))
      {
        result = (byte)(b - 'a' + 10);
      }

      //shift nibble to high
      result = (byte)(result << 4);

      //convert lo nibble
      b = ascii[idx + 1];

      if ((b >= (byte)'0') && (b <= (byte)'9'))
      {
        result += (byte)(b - '0');
      }
      else if ((b >= (byte)'A') && (b <= (byte)'F'))
      {
        result += (byte)(b - 'A' + 10);
      }
      else if ((b >= (byte)'a') && (b <= (byte)'f'))
      {
        result += (byte)(b - 'a' + 10);
      }

      return result;
    }

    /// <summary>
    /// Always gives two upper-case characters, high nibble first: 0x3C becomes '3', 'C'.
    /// </summary>
    public static byte[] ByteToAscii(byte by)
    {
      byte b;

      /*
       *      Convert hi nibble
       */

      b = (byte)(by >> 4 & 0x0F);

      byte[] result = new byte[2];

      result[0] = Packet.HEXChar(b);

      b = (byte)(by & 0x0F);

      result[1] = Packet.HEXChar(b);

      return result;
    }

    /// <summary>
    /// Expects a value from 0 to 15; larger values map to characters past 'F'.
    /// </summary>
    public static byte HEXChar(byte by)
    {
      if (by > 9)
      {
        return (byte)('A' + by - 10);
      }
      else
      {
        return (byte)('0' + by);
      }
    }
  }
}
