// Stand-in for the data-logging device that the Modbus master talks to, which these machines lack:
// a Modbus slave on TCP at 127.0.0.1. It answers one device ID in the framing it was asked in, RTU
// (a frame ends after a short quiet gap) or ASCII (':' up to CR LF); a frame with a bad check, or
// for another device, gets no answer, as on a real line. A serial line reaches it through socat:
//   socat pty,raw,echo=0,link=PATH tcp:127.0.0.1:PORT
// As the logger it keeps its clock in holding registers 1000-1005 and its recording state in 1007,
// and serves the files and logs of a folder through text commands (function 0x41).
// Run as: DeviceStandIn.exe PORT [DEVICEID [FOLDER]]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Garvevex.Modbus.StandIn
{
  public class DeviceStandIn : IDisposable
  {
    // Every table holds addresses 0 to 9999.
    public const int TableSize = 10000;

    // RTU has no end mark, so a frame ends once the line has been quiet this long.
    const int QuietGapMicroseconds = 20000;

    // The most file bytes one GF reply carries when the master asks for "*".
    const int MaxDataBytes = 256;

    // How a log record starts, and how GL gives the time to start from.
    const string LogTimeFormat = "MM/dd/yyyy HH:mm:ss";

    public bool[] Coils = new bool[TableSize];
    public bool[] Discretes = new bool[TableSize];
    public ushort[] HoldingRegisters = new ushort[TableSize];
    public ushort[] InputRegisters = new ushort[TableSize];

    readonly int deviceID;
    readonly string folder;
    readonly TcpListener listener;

    public DeviceStandIn(int port, int deviceID, string folder)
    {
      this.deviceID = deviceID;
      this.folder = folder;
      this.listener = new TcpListener(IPAddress.Loopback, port);
      // The logger records from start-up.
      HoldingRegisters[1007] = 1;
    }

    /// <summary>
    /// The port it listens on; with port 0 given, the one the system chose.
    /// </summary>
    public int Port
    {
      get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
    }

    public void Start()
    {
      listener.Start();
      Thread accept = new Thread(Accept);
      accept.IsBackground = true;
      accept.Start();
    }

    public void Dispose()
    {
      listener.Stop();
    }

    void Accept()
    {
      try
      {
        while (true)
        {
          Thread serve = new Thread(Serve);
          serve.IsBackground = true;
          serve.Start(listener.AcceptTcpClient());
        }
      }
      catch (Exception)
      {
        // The listener was stopped.
      }
    }

    void Serve(object state)
    {
      Socket socket = ((TcpClient)state).Client;
      List<byte> frame = new List<byte>();
      byte[] buffer = new byte[1024];

      try
      {
        while (true)
        {
          bool rtuFrame = frame.Count > 0 && frame[0] != ':';

          if (!socket.Poll(rtuFrame ? QuietGapMicroseconds : -1, SelectMode.SelectRead))
          {
            Answer(socket, frame.ToArray(), EProtocols.RTU);
            frame.Clear();
            continue;
          }

          int count = socket.Receive(buffer);
          if (count == 0)
            break;

          for (int i = 0; i < count; i++)
          {
            frame.Add(buffer[i]);
            if (frame[0] == ':' && buffer[i] == '\n')
            {
              Answer(socket, frame.ToArray(), EProtocols.ASCII);
              frame.Clear();
            }
          }
        }
      }
      catch (Exception)
      {
        // The master went away.
      }
      socket.Close();
    }

    void Answer(Socket socket, byte[] bytes, EProtocols protocol)
    {
      Packet request = new Packet();
      request.AddData(bytes);
      request.Protocol = protocol;

      if (!request.IsValidRC())
        return;
      // Either way the request ends up as an RTU frame with its CRC.
      request.ConvertToRTU();
      if (request.SlaveAddress != deviceID)
        return;

      Packet reply = Reply(request);
      reply.AddCRC();
      if (protocol == EProtocols.ASCII)
        reply.ConvertToASCII();
      socket.Send(reply.data);
    }

    Packet Reply(Packet request)
    {
      EFunctionCodes function = (EFunctionCodes)request.FunctionCode;
      Packet reply = new Packet(deviceID, function);

      switch (function)
      {
        case EFunctionCodes.READ_COIL_STATUS:
        case EFunctionCodes.READ_INPUT_STATUS:
        case EFunctionCodes.READ_HOLDING_REGISTERS:
        case EFunctionCodes.READ_INPUT_REGISTERS:
        case EFunctionCodes.WRITE_MULTIPLE_COILS:
        case EFunctionCodes.WRITE_MULTIPLE_REGISTERS:
        case EFunctionCodes.WRITE_SINGLE_COIL:
        case EFunctionCodes.WRITE_SINGLE_REGISTER:
          break;
        case EFunctionCodes.USER_DEFINED_CODE:
          return Command(request, reply);
        default:
          return ExceptionReply(function, 1);
      }

      int address = request.GetUINT16(2);
      int count = request.GetUINT16(4);
      // A single write names one address, where the others give a count; that field is its value.
      bool single = function == EFunctionCodes.WRITE_SINGLE_COIL ||
        function == EFunctionCodes.WRITE_SINGLE_REGISTER;
      if ((single ? address + 1 : address + count) > TableSize)
        return ExceptionReply(function, 2);

      switch (function)
      {
        case EFunctionCodes.READ_COIL_STATUS:
        case EFunctionCodes.READ_INPUT_STATUS:
          bool[] bits = function == EFunctionCodes.READ_COIL_STATUS ? Coils : Discretes;
          reply.AddUINT8((byte)((count + 7) / 8));
          // Eight bits to a byte, the lowest address in the lowest bit.
          for (int i = 0; i < count; i += 8)
          {
            byte packed = 0;
            for (int bit = 0; bit < 8 && i + bit < count; bit++)
              if (bits[address + i + bit])
                packed |= (byte)(1 << bit);
            reply.AddUINT8(packed);
          }
          return reply;

        case EFunctionCodes.READ_HOLDING_REGISTERS:
        case EFunctionCodes.READ_INPUT_REGISTERS:
          ushort[] registers = function == EFunctionCodes.READ_HOLDING_REGISTERS ? HoldingRegisters : InputRegisters;
          reply.AddUINT8((byte)(count * 2));
          for (int i = 0; i < count; i++)
            reply.AddUINT16(registers[address + i]);
          return reply;

        case EFunctionCodes.WRITE_SINGLE_COIL:
          Coils[address] = count == 0xFF00;
          break;

        case EFunctionCodes.WRITE_SINGLE_REGISTER:
          WriteRegister(address, (ushort)count);
          break;

        case EFunctionCodes.WRITE_MULTIPLE_COILS:
          // The coil bits start at byte 7, after address, function, start, count and byte count.
          for (int i = 0; i < count; i++)
            Coils[address + i] = (request.data[7 + i / 8] & (1 << (i % 8))) != 0;
          break;

        case EFunctionCodes.WRITE_MULTIPLE_REGISTERS:
          for (int i = 0; i < count; i++)
            WriteRegister(address + i, request.GetUINT16(7 + i * 2));
          break;
      }

      // A write is answered with its address and its value or count.
      reply.AddData(request.data, 2, 4);
      return reply;
    }

    void WriteRegister(int address, ushort value)
    {
      HoldingRegisters[address] = value;

      // A 0 in 1006 stops recording, which 1007 then shows; a 1 in 1007 is the reboot command,
      // after which the logger records again.
      if (address == 1006 && value == 0)
        HoldingRegisters[1007] = 0;
      if (address == 1007 && value == 1)
        Console.WriteLine("Device {0}: reboot command, recording again.", deviceID);
    }

    /// <summary>
    /// The text commands over the folder's files. An error reply keeps the fields of a normal one,
    /// with zeros, so that the master reads its code.
    /// </summary>
    Packet Command(Packet request, Packet reply)
    {
      // The command runs from after the function code to before the CRC.
      byte[] body = new byte[request.data.Length - 4];
      Array.Copy(request.data, 2, body, 0, body.Length);
      string[] fields = Encoding.ASCII.GetString(body).Split(',');
      string path = Path.Combine(folder, fields[1]);

      switch (fields[0])
      {
        case "GF":
          // GF,name,start,count -> GFR,code,size,start,numbytes,data
          if (!File.Exists(path))
          {
            reply.AddString("GFR,1,0,0,0,");
            break;
          }
          byte[] file = File.ReadAllBytes(path);
          int start = int.Parse(fields[2]);
          int count = fields[3] == "*" ? MaxDataBytes : int.Parse(fields[3]);
          count = Math.Max(0, Math.Min(count, file.Length - start));
          reply.AddString("GFR,0," + file.Length + "," + start + "," + count + ",");
          reply.AddData(file, start, count);
          break;

        case "SF":
          // SF,name,start,numbytes,data -> SFR,code,start,numbyteswritten; the data, which may
          // hold commas, follows the fourth comma.
          int dataStart = 0;
          for (int i = 0; i < 4; i++)
            dataStart = Array.IndexOf(body, (byte)',', dataStart) + 1;
          start = int.Parse(fields[2]);
          count = int.Parse(fields[3]);
          if (start > (File.Exists(path) ? new FileInfo(path).Length : 0))
          {
            reply.AddString("SFR,4,0,0");
            break;
          }
          using (FileStream stream = new FileStream(path, start == 0 ? FileMode.Create : FileMode.Open))
          {
            stream.Position = start;
            stream.Write(body, dataStart, count);
          }
          reply.AddString("SFR,0," + start + "," + count);
          break;

        case "GL":
          // GL,log,time,recordnum,maxbytes -> GLR,code,recordnum, then len,record for each record
          int recordNum = int.Parse(fields[3]);
          if (!File.Exists(path))
          {
            reply.AddString("GLR,1,0,");
            break;
          }
          List<string> records = LogRecords(path, DateTime.ParseExact(fields[2], LogTimeFormat, CultureInfo.InvariantCulture));
          if (recordNum >= records.Count)
          {
            reply.AddString("GLR,6," + recordNum + ",");
            break;
          }
          StringBuilder text = new StringBuilder("GLR,0," + recordNum + ",");
          int maxBytes = int.Parse(fields[4]);
          // Every reply carries at least one record, then as many more as fit in maxbytes.
          for (int used = 0; recordNum < records.Count; recordNum++)
          {
            string entry = records[recordNum].Length + "," + records[recordNum];
            if (used > 0 && used + entry.Length > maxBytes)
              break;
            text.Append(entry);
            used += entry.Length;
          }
          reply.AddString(text.ToString());
          break;

        default:
          return ExceptionReply(EFunctionCodes.USER_DEFINED_CODE, 1);
      }
      return reply;
    }

    /// <summary>
    /// The lines of a log logged at or after a time, which each line starts with.
    /// </summary>
    static List<string> LogRecords(string path, DateTime from)
    {
      List<string> records = new List<string>();
      DateTime logged;

      foreach (string line in File.ReadAllLines(path))
        if (line.Length >= LogTimeFormat.Length &&
          DateTime.TryParseExact(line.Substring(0, LogTimeFormat.Length), LogTimeFormat,
            CultureInfo.InvariantCulture, DateTimeStyles.None, out logged) && logged >= from)
          records.Add(line);
      return records;
    }

    Packet ExceptionReply(EFunctionCodes function, byte code)
    {
      Packet reply = new Packet(deviceID, function | (EFunctionCodes)0x80);
      reply.AddUINT8(code);
      return reply;
    }

    public static void Main(string[] args)
    {
      DeviceStandIn device = new DeviceStandIn(int.Parse(args[0]), args.Length > 1 ? int.Parse(args[1]) : 1,
        args.Length > 2 ? args[2] : ".");
      device.Start();
      Console.WriteLine("Device stand-in: ID {0} on 127.0.0.1:{1}, files in {2}", device.deviceID, device.Port,
        Path.GetFullPath(device.folder));
      Thread.Sleep(Timeout.Infinite);
    }
  }
}
