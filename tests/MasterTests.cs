/*
 * Runs each Modbus function through a master against a DeviceStandIn slave, and sets up and checks
 * the slave's tables directly. xUnit builds a new instance for each test, so each test gets its
 * own slave on a system-chosen port. Dispose kills any socat processes the test started and stops
 * the slave. Connect opens a TCP master with a short timeout, OverPty bridges a pty to the slave
 * with socat and opens a serial master on it, and DeviceActionTests uses both.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Garvevex.Modbus;
using Garvevex.Modbus.StandIn;
using Garvevex.SerialComm;
using Xunit;

// The Modbus functions, each through a master against the device stand-in.
public class MasterTests : IDisposable
{
  /// <summary>
  /// Port 0 gives a free port, and device ID 1 is the only address it answers; files come from the
  /// temp folder.
  /// </summary>
  readonly DeviceStandIn device = new DeviceStandIn(0, 1, Path.GetTempPath());
  readonly List<Process> lines = new List<Process>();

  public MasterTests()
  {
    device.Start();
  }

  public void Dispose()
  {
    foreach (Process line in lines)
      line.Kill();
    device.Dispose();
  }

  SerialMasterIP Connect()
  {
    return Connect(device);
  }

  // An RTU reply over the network ends only after TimeoutMS of quiet, so the tests keep it short.
  internal static SerialMasterIP Connect(DeviceStandIn device)
  {
    SerialMasterIP master = new SerialMasterIP();
    master.IPAddress = "127.0.0.1";
    master.IPPort = device.Port;
    master.TimeoutMS = 200;
    master.Open();
    return master;
  }

  SerialMaster OverPty(SerialMaster master)
  {
    lines.Add(OverPty(device, master));
    return master;
  }

  // A serial line to the stand-in: socat bridges a pty to its TCP port, as the README shows. The
  // caller ends the socat process it returns.
  internal static Process OverPty(DeviceStandIn device, SerialMaster master)
  {
    // A fresh link name, so no two lines share a pty path.
    string path = Path.Combine(Path.GetTempPath(), "garvevex-" + Guid.NewGuid().ToString("N"));
    ProcessStartInfo socat = new ProcessStartInfo("socat",
      "pty,raw,echo=0,link=" + path + " tcp:127.0.0.1:" + device.Port);
    socat.UseShellExecute = false;
    Process line = Process.Start(socat);
    // Waits up to 100 times 50 ms, five seconds, for socat to create the link; if it never
    // appears, the Open below cannot find the tty.
    for (int i = 0; i < 100 && !File.Exists(path); i++)
      Thread.Sleep(50);

    // The SerialPort opens this path as a file.
    master.Port.PortName = path;
    master.Open();
    return line;
  }

  [Fact]
  public void ReadsCoilsAndDiscretes()
  {
    // 12 coils come back in two bytes, coils 0-7 in the first and 8-11 in the low bits of the
    // second, so coil 10 is bit 2 of the second byte and checks the split.
    device.Coils[3] = device.Coils[10] = true;
    device.Discretes[0] = device.Discretes[9] = true;
    SerialMasterIP master = Connect();

    ReadCoilResponsePacket coils = master.ReadCoils(0, 12);
    ReadDiscreteResponsePacket discretes = master.ReadDiscretes(0, 10);
    for (int i = 0; i < 10; i++)
    {
      Assert.Equal(device.Coils[i] ? 1 : 0, coils.GetCoilState(i));
      Assert.Equal(device.Discretes[i] ? 1 : 0, discretes.GetDiscreteState(i));
    }
    Assert.Equal(1, coils.GetCoilState(10));
    master.Close();
  }

  [Fact]
  public void ReadsHoldingAndInputRegisters()
  {
    device.HoldingRegisters[100] = 0xBEEF;
    device.HoldingRegisters[102] = 7;
    // 9999 is the last address; 9998 plus 2 ends exactly at the 10000 limit, so the read is
    // allowed.
    device.InputRegisters[9999] = 65535;
    SerialMasterIP master = Connect();

    Assert.Equal(new ushort[] { 0xBEEF, 0, 7 }, master.ReadHoldingRegisters(100, 3));
    Assert.Equal(new ushort[] { 0, 65535 }, master.ReadInputRegisters(9998, 2));
    master.Close();
  }

  [Fact]
  public void WritesCoils()
  {
    bool[] values = { true, false, true, true, false, false, false, true, false, true };
    SerialMasterIP master = Connect();

    // Ten coils span two bytes, and coil 30 must stay clear, which the last assertion checks.
    master.WriteCoils(20, values.Length, values);
    master.WriteCoil(21, true);
    master.WriteCoil(29, false);
    // What the coils should be after the single writes: 21 set and 29 cleared.
    values[1] = true;
    values[9] = false;

    ReadCoilResponsePacket coils = master.ReadCoils(20, values.Length);
    for (int i = 0; i < values.Length; i++)
    {
      Assert.Equal(values[i], device.Coils[20 + i]);
      Assert.Equal(values[i] ? 1 : 0, coils.GetCoilState(i));
    }
    Assert.False(device.Coils[30]);
    master.Close();
  }

  [Fact]
  public void WritesRegisters()
  {
    SerialMasterIP master = Connect();

    master.WriteRegisters(200, 3, new ushort[] { 1, 0x1234, 65535 });
    master.WriteRegister(203, 42);
    Assert.Equal(new ushort[] { 1, 0x1234, 65535, 42 }, master.ReadHoldingRegisters(200, 4));
    master.Close();
  }

  [Fact]
  public void TalksAscii()
  {
    SerialMasterIP master = Connect();
    // Frames now start with ':' and end at CR LF, and the slave answers in the same framing.
    master.Protocol = EProtocols.ASCII;

    master.WriteRegisters(300, 2, new ushort[] { 0xABCD, 17 });
    master.WriteCoils(5, 2, new bool[] { false, true });
    Assert.Equal(new ushort[] { 0xABCD, 17 }, master.ReadHoldingRegisters(300, 2));
    Assert.Equal(1, master.ReadCoils(5, 2).GetCoilState(1));
    // A single write checks address + 1, here 10001, against 10000, so the slave returns code 2.
    ModbusException error = Assert.Throws<ModbusException>(() => master.WriteRegister(10000, 1));
    Assert.Equal("Exception response: Illegal data address!", error.Message);
    master.Close();
  }

  [Fact]
  public void DeviceErrorsAreReported()
  {
    SerialMasterIP master = Connect();

    // 9999 + 2 = 10001 exceeds the 10000 addresses, so the slave returns exception code 2.
    ModbusException error = Assert.Throws<ModbusException>(() => master.ReadHoldingRegisters(9999, 2));
    Assert.Equal("Exception response: Illegal data address!", error.Message);
    // Addressed to device 5, which the slave with ID 1 ignores, so the master hears nothing.
    error = Assert.Throws<ModbusException>(() => master.ReadHoldingRegisters(0, 1, 5, 200));
    Assert.Equal("No response from device!", error.Message);
    master.Close();

    // A device whose reply fails its CRC.
    TcpListener line = new TcpListener(IPAddress.Loopback, 0);
    line.Start();
    new Thread(delegate()
    {
      // The receive takes the request, then the reply carries register value 5 but ends in 0x12
      // 0x34, which fails its check.
      Socket socket = line.AcceptSocket();
      socket.Receive(new byte[64]);
      socket.Send(new byte[] { 1, 3, 2, 0, 5, 0x12, 0x34 });
    }).Start();
    // The same closed master is pointed at the new port and opened again.
    master.IPPort = ((IPEndPoint)line.LocalEndpoint).Port;
    master.Open();
    error = Assert.Throws<ModbusException>(() => master.ReadHoldingRegisters(0, 1));
    Assert.Equal("Response redundancy check failure!", error.Message);
    master.Close();
    line.Stop();
  }

  [Fact]
  public void KeepsHistoryAndCountsForTheUI()
  {
    int updates = 0;
    SerialMaster master = OverPty(new SerialMaster(delegate { updates++; }));

    master.WriteRegister(1, 5);
    Assert.Throws<ModbusException>(() => master.ReadHoldingRegisters(0, 1, 9, 100));
    string[] history = master.TransHistory.ToString().Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

    // Function 6 is answered with its own address and value, so the reply repeats the request byte
    // for byte, CRC included. Device 9 sends nothing, so the history records the timeout. Four
    // lines mean four updates, two packets sent and one received.
    Assert.Equal(new string[] { "-->  0x01 0x06 0x00 0x01 0x00 0x05 0x18 0x09",
      "<--  0x01 0x06 0x00 0x01 0x00 0x05 0x18 0x09",
      "-->  0x09 0x03 0x00 0x00 0x00 0x01 0x85 0x42", "<-- No response from device!" }, history);
    Assert.Equal(4, updates);
    Assert.Equal(2, master.NumPacketsSent);
    Assert.Equal(1, master.NumPacketsReceived);
    master.Close();
  }

  [Fact]
  public void TalksOverASerialLine()
  {
    SerialMaster master = new SerialMaster();
    master.RTSPreTxDelayMS = 5;
    master.RTSPostTxDelayMS = 5;
    master.WaitForCTS = true;
    // Set before OverPty opens the port, whose Open sets the stop bits and byte size checked
    // below.
    master.Port.Settings.Parity = Parity.Even;
    OverPty(master);

    // With parity each character gets one stop bit, and RTU sends 8 data bits.
    Assert.Equal(StopBits.One, master.Port.Settings.StopBits);
    Assert.Equal(8, master.Port.Settings.ByteSize);
    // WaitForCTS shows up as OutCTS in the port's detailed settings.
    Assert.True(master.Port.DetailedSettings.OutCTS);

    master.WriteRegisters(400, 2, new ushort[] { 3, 4 });
    Assert.Equal(new ushort[] { 3, 4 }, master.ReadHoldingRegisters(400, 2));
    // RTS is lowered again once the packet has gone out.
    Assert.False(master.Port.RTSEnable);

    master.Protocol = EProtocols.ASCII;
    // SerialPort only records these settings and does not apply them to the pty, so the reads work
    // whatever parity is set.
    master.Port.Settings.Parity = Parity.None;
    // A caller applies new settings by opening the port again; Open runs InitPort.
    master.Close();
    master.Open();
    // ASCII with no parity gives two stop bits and 7 data bits.
    Assert.Equal(StopBits.Two, master.Port.Settings.StopBits);
    Assert.Equal(7, master.Port.Settings.ByteSize);
    Assert.Equal(new ushort[] { 3, 4 }, master.ReadHoldingRegisters(400, 2));
    master.Close();
  }

  [Fact]
  public void NetworkLinkReachesTheDevice()
  {
    SerialMasterIP master = Connect();
    // The port behind a SerialMasterIP is a SerialPortIP with the same address and port.
    Assert.Equal(device.Port, ((SerialPortIP)master.Port).IPPort);
    master.WriteRegister(500, 9);
    Assert.Equal(9, device.HoldingRegisters[500]);
    master.Close();

    // With the listener stopped, the TCP connect inside Open throws.
    device.Dispose();
    Assert.ThrowsAny<SocketException>(() => master.Open());
  }

  [Fact]
  public void RestoredMasterKeepsSettingsAndSends()
  {
    SerialMasterIP master = Connect();
    master.Protocol = EProtocols.ASCII;
    master.WriteRegister(600, 11);
    master.Close();

    // The stream, TcpClient and byte queue are marked NonSerialized, so only the settings are
    // saved, and Open rebuilds the rest.
    MemoryStream saved = new MemoryStream();
    new BinaryFormatter().Serialize(saved, master);
    saved.Position = 0;
    SerialMasterIP restored = (SerialMasterIP)new BinaryFormatter().Deserialize(saved);

    Assert.Equal("127.0.0.1", restored.IPAddress);
    Assert.Equal(device.Port, restored.IPPort);
    Assert.Equal(200, restored.TimeoutMS);
    Assert.Equal(EProtocols.ASCII, restored.Protocol);
    restored.Open();
    restored.WriteRegister(601, 12);
    // Register 600 was written before saving and 601 after restoring; both read back, since the
    // slave keeps its registers across connections.
    Assert.Equal(new ushort[] { 11, 12 }, restored.ReadHoldingRegisters(600, 2));
    restored.Close();
  }
}
