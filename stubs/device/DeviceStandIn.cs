// Stand-in for the data-logging device that the Modbus master talks to, which these machines lack:
// a Modbus slave on TCP at 127.0.0.1. It answers one device ID in the framing it was asked in, RTU
// (a frame ends after a short quiet gap) or ASCII (':' up to CR LF); a frame with a bad check, or
// for another device, gets no answer, as on a real line. A serial line reaches it through socat:
//   socat pty,raw,echo=0,link=PATH tcp:127.0.0.1:PORT
// Run as: DeviceStandIn.exe PORT [DEVICEID]
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Garvevex.Modbus.StandIn
{
  public class DeviceStandIn : IDisposable
  {
    // Every table holds addresses 0 to 9999.
    public const int TableSize = 10000;

    // RTU has no end mark, so a frame ends once the line has been quiet this long.
    const int QuietGapMicroseconds = 20000;

    public bool[] Coils = new bool[TableSize];
    public bool[] Discretes = new bool[TableSize];
    public ushort[] HoldingRegisters = new ushort[TableSize];
    public ushort[] InputRegisters = new ushort[TableSize];

    readonly int deviceID;
    readonly TcpListener listener;

    public DeviceStandIn(int port, int deviceID)
    {
      this.deviceID = deviceID;
      this.listener = new TcpListener(IPAddress.Loopback, port);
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
      byte function = request.FunctionCode;
      Packet reply = new Packet(deviceID, (EFunctionCodes)function);

      switch ((EFunctionCodes)function)
      {
        case EFunctionCodes.READ_COIL_STATUS:
        case EFunctionCodes.READ_INPUT_STATUS:
        case EFunctionCodes.READ_HOLDING_REGISTERS:
        case EFunctionCodes.READ_INPUT_REGISTERS:
        case EFunctionCodes.WRITE_MULTIPLE_COILS:
        case EFunctionCodes.WRITE_MULTIPLE_REGISTERS:
          if (request.GetUINT16(2) + request.GetUINT16(4) > TableSize)
            return ExceptionReply(function, 2);
          break;
        case EFunctionCodes.WRITE_SINGLE_COIL:
        case EFunctionCodes.WRITE_SINGLE_REGISTER:
          if (request.GetUINT16(2) >= TableSize)
            return ExceptionReply(function, 2);
          break;
        default:
          return ExceptionReply(function, 1);
      }

      int address = request.GetUINT16(2);
      int count = request.GetUINT16(4);

      switch ((EFunctionCodes)function)
      {
        case EFunctionCodes.READ_COIL_STATUS:
        case EFunctionCodes.READ_INPUT_STATUS:
          bool[] bits = function == 1 ? Coils : Discretes;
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
          ushort[] registers = function == 3 ? HoldingRegisters : InputRegisters;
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
    }

    Packet ExceptionReply(byte function, byte code)
    {
      Packet reply = new Packet(deviceID, (EFunctionCodes)(function | 0x80));
      reply.AddUINT8(code);
      return reply;
    }

    public static void Main(string[] args)
    {
      DeviceStandIn device = new DeviceStandIn(int.Parse(args[0]), args.Length > 1 ? int.Parse(args[1]) : 1);
      device.Start();
      Console.WriteLine("Device stand-in: ID {0} on 127.0.0.1:{1}", device.deviceID, device.Port);
      Thread.Sleep(Timeout.Infinite);
    }
  }
}
