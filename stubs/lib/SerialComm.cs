// Stand-in for the maker's serial-port library Garvevex.SerialComm, which no registry serves; it
// holds only the members the Modbus master calls. A serial port is a device these machines lack,
// so SerialPort carries the bytes over the tty that PortName names, opened as a file: a pty that
// socat makes, or a real port set up beforehand with stty. The line settings, RTS, DTR and flow
// settings are kept but not applied, since a pty has none of those lines. SerialPortIP carries the
// same bytes over TCP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Garvevex.SerialComm
{
  public enum BaudRates { CBR_19200 = 19200 }
  public enum Parity { None, Odd, Even }
  public enum StopBits { One, Two }
  public enum RTSControlFlows { Disable }
  public enum DTRControlFlows { Enable }
  public enum ASCII : byte { LF = 10 }

  [Serializable]
  public class BasicPortSettings
  {
    public BaudRates BaudRate = BaudRates.CBR_19200;
    public Parity Parity = Parity.None;
    public StopBits StopBits = StopBits.One;
    public byte ByteSize = 8;
  }

  [Serializable]
  public class DetailedPortSettings
  {
    public bool OutCTS;
    public bool OutDSR;
    public bool OutX;
    public bool InX;
    public bool TxContinueOnXOff;
    public bool DSRSensitive;
    public RTSControlFlows RTSControl;
    public DTRControlFlows DTRControl;
  }

  [Serializable]
  public class SerialPort
  {
    public string PortName;
    public BasicPortSettings Settings = new BasicPortSettings();
    public DetailedPortSettings DetailedSettings = new DetailedPortSettings();
    public bool RTSEnable;

    // Win32 COMMTIMEOUTS: only the read interval is needed here, as the longest wait for a byte.
    protected uint readIntervalTimeout;

    // The live handles are rebuilt by Open, so a master that holds this port can be serialized.
    [NonSerialized]
    protected Stream stream;
    [NonSerialized]
    Queue<byte> received;

    // The queue of the port that has each tty open now, by its name.
    static Dictionary<string, Queue<byte>> openTtys = new Dictionary<string, Queue<byte>>();

    /// <summary>
    /// Opens the tty named by PortName; throws when it can't be opened.
    /// </summary>
    protected virtual Stream OpenStream()
    {
      return new FileStream(PortName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
    }

    public void Open()
    {
      stream = OpenStream();
      received = new Queue<byte>();
      string tty = stream is FileStream ? PortName : null;
      if (tty != null)
        lock (openTtys)
          openTtys[tty] = received;

      // A reader thread gathers incoming bytes, so KeyPressed can tell whether any wait without
      // blocking the caller.
      Thread reader = new Thread(ReadLoop);
      reader.IsBackground = true;
      reader.Start(new object[] { stream, received, tty });
    }

    public virtual void Close()
    {
      if (stream != null)
        stream.Close();
      stream = null;
    }

    static void ReadLoop(object state)
    {
      Stream from = (Stream)((object[])state)[0];
      Queue<byte> to = (Queue<byte>)((object[])state)[1];
      string tty = (string)((object[])state)[2];
      byte[] buffer = new byte[1024];
      int count;

      try
      {
        while ((count = from.Read(buffer, 0, buffer.Length)) > 0)
        {
          // A read blocked on a tty does not end when the tty is closed, so the reader of a closed
          // port takes the next bytes that arrive: it hands them to the port that has the tty open
          // now, and ends.
          Queue<byte> now = to;
          if (tty != null)
            lock (openTtys)
              now = openTtys[tty];

          lock (now)
          {
            for (int i = 0; i < count; i++)
              now.Enqueue(buffer[i]);
            Monitor.PulseAll(now);
          }
          if (now != to)
            return;
        }
      }
      catch (Exception)
      {
        // The port was closed under the reader, or the line went away: reading ends either way.
      }
    }

    public bool Write(byte[] data)
    {
      try
      {
        stream.Write(data, 0, data.Length);
        stream.Flush();
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    public bool KeyPressed()
    {
      if (received == null)
        return false;
      lock (received)
        return received.Count > 0;
    }

    /// <summary>
    /// Returns the bytes already received; when none are there it waits up to the read-interval
    /// timeout for some, and returns 0 if none came.
    /// </summary>
    public int Read(byte[] buffer)
    {
      if (received == null)
        return 0;

      lock (received)
      {
        if (received.Count == 0)
          Monitor.Wait(received, (int)readIntervalTimeout);

        int count = 0;
        while (count < buffer.Length && received.Count > 0)
          buffer[count++] = received.Dequeue();
        return count;
      }
    }

    public bool Read(ref byte b)
    {
      byte[] one = new byte[1];

      if (Read(one) == 0)
        return false;
      b = one[0];
      return true;
    }

    public void FlushInput()
    {
      if (received != null)
        lock (received)
          received.Clear();
    }

    public void SetCommTimeouts(uint readInterval, uint readTotalMultiplier, uint readTotalConstant,
      uint writeTotalMultiplier, uint writeTotalConstant)
    {
      this.readIntervalTimeout = readInterval;
    }
  }

  [Serializable]
  public class SerialPortIP : SerialPort
  {
    public string IPAddress;
    public int IPPort;

    [NonSerialized]
    TcpClient client;

    /// <summary>
    /// Connects to IPAddress:IPPort; throws when the host can't be reached.
    /// </summary>
    protected override Stream OpenStream()
    {
      client = new TcpClient(IPAddress, IPPort);
      return client.GetStream();
    }

    public override void Close()
    {
      base.Close();
      if (client != null)
        client.Close();
      client = null;
    }
  }
}
