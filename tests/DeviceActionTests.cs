/*
 * Runs each device action against a DeviceStandIn slave over TCP and checks what lands in its
 * registers and folder. The constructor gives every test its own temporary folder, a slave on a
 * system-chosen port serving the folder's device subfolder, and an open master. Dispose closes the
 * master, stops the slave and deletes the whole folder tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Garvevex.Modbus;
using Garvevex.Modbus.StandIn;
using Xunit;

// The device actions, each through the Modbus classes against the device stand-in.
public class DeviceActionTests : IDisposable
{
  /// <summary>
  /// A fresh name under the temp folder, so no two test instances share files.
  /// </summary>
  readonly string folder = Path.Combine(Path.GetTempPath(), "garvevex-" + Guid.NewGuid().ToString("N"));
  readonly string deviceFolder;
  readonly DeviceStandIn device;
  readonly SerialMasterIP master;

  public DeviceActionTests()
  {
    deviceFolder = Path.Combine(folder, "device");
    Directory.CreateDirectory(deviceFolder);
    // Port 0 lets the system pick a free port, which device.Port then reports to Connect.
    device = new DeviceStandIn(0, 1, deviceFolder);
    device.Start();
    master = MasterTests.Connect(device);
  }

  public void Dispose()
  {
    master.Close();
    device.Dispose();
    Directory.Delete(folder, true);
  }

  [Fact]
  public void SetsTheClock()
  {
    new TimeSync(master).Run();

    ushort[] clock = device.HoldingRegisters;
    // Registers 1003, 1004 and 1005 hold year, month and day, and 1000, 1001 and 1002 hold hour,
    // minute and second; if they were left at zero, month 0 would make this constructor throw.
    DateTime set = new DateTime(clock[1003], clock[1004], clock[1005], clock[1000], clock[1001], clock[1002]);
    Assert.InRange((DateTime.Now - set).TotalSeconds, -60, 60);
  }

  [Fact]
  public void StopsRecording()
  {
    // The slave starts with 1007 at 1 and clears it only when 0 is written to 1006.
    Assert.Equal(1, device.HoldingRegisters[1007]);
    Assert.True(new Modbus(master).StopRecording());
    Assert.Equal(0, device.HoldingRegisters[1007]);
  }

  [Fact]
  public void Reboots()
  {
    // Cleared first, so that a 1 here can only come from the reboot write to 1007.
    device.HoldingRegisters[1007] = 0;
    new Modbus(master).Reboot();
    Assert.Equal(1, device.HoldingRegisters[1007]);
  }

  [Fact]
  public void GetsAFile()
  {
    byte[] bytes = new byte[300];
    new Random(5).NextBytes(bytes);
    File.WriteAllBytes(Path.Combine(deviceFolder, "big.bin"), bytes);
    FileGet get = new FileGet(master);
    get.RemoteFile = "big.bin";
    get.LocalFile = Path.Combine(folder, "got.bin");
    // 300 bytes at 256 per packet take two packets, of 256 and 44 bytes.
    get.DataBytesPerPacket = 256;

    get.Run();
    Assert.False(get.Error, get.Status);
    Assert.Equal(bytes, File.ReadAllBytes(get.LocalFile));
    Assert.Equal(2, get.TotalPackets);
    Assert.Equal(get.TotalPackets, get.CurrentPacket);

    get.RemoteFile = "missing.bin";
    // The slave answers a missing file with code 1, which the action must report as an error with
    // this status.
    get.Run();
    Assert.True(get.Error);
    Assert.Equal("File not found.", get.Status);
  }

  [Fact]
  public void SendsAFileInWholeLines()
  {
    string text = "alpha 1\nbeta beta 22\ngamma\ndelta delta 4444\ne\nlast line here\n";
    string local = Path.Combine(folder, "send.txt");
    string remote = Path.Combine(deviceFolder, "sent.txt");
    File.WriteAllText(local, text);

    // Each time the master reports a packet, the device file must end at a line end.
    List<long> sizes = new List<long>();
    // The callback can run before the first packet creates the file, so it checks for the file;
    // the SortedSet below drops sizes recorded more than once.
    SerialMaster serial = new SerialMaster(delegate { if (File.Exists(remote)) sizes.Add(new FileInfo(remote).Length); });
    Process line = MasterTests.OverPty(device, serial);
    FileSend send = new FileSend(serial);
    send.LocalFile = local;
    send.RemoteFile = "sent.txt";
    // The lines end at bytes 8, 21, 27, 44, 46 and 61. A 20-byte packet from 0 ends at 8, from 8
    // at 27, from 27 at 46, and the rest is the last 15 bytes.
    send.DataBytesPerPacket = 20;
    send.BreakOnEOL = true;

    send.Run();
    serial.Close();
    line.Kill();
    Assert.False(send.Error, send.Status);
    Assert.Equal(text, File.ReadAllText(remote));
    // The packets end at the last line end within 20 bytes: 8, 19, 19 and 15 bytes long.
    Assert.Equal(new long[] { 8, 27, 46, 61 }, new SortedSet<long>(sizes));
    Assert.Equal(4, send.CurrentPacket);
  }

  [Fact]
  public void DownloadsTheLog()
  {
    File.WriteAllLines(Path.Combine(deviceFolder, "data"), new string[] {
      "01/02/2026 10:00:00,1.5", "01/02/2026 11:00:00,2.5", "01/02/2026 12:00:00,3.5",
      "01/02/2026 13:00:00,4.5", "01/02/2026 14:00:00,5.5" });
    LogDownload log = new LogDownload(master);
    log.LogFile = "data";
    log.OutputFile = Path.Combine(folder, "log.txt");
    // Records at both the start and the end time are kept, so 11:00, 12:00 and 13:00 come out and
    // 10:00 and 14:00 do not.
    log.StartTime = new DateTime(2026, 1, 2, 11, 0, 0);
    log.EndTime = new DateTime(2026, 1, 2, 13, 0, 0);
    // Each output line gets a comma between date and time, as the expected lines show.
    log.SeparateDateTime = true;
    // Small replies, so that the records come over several packets.
    log.DataBytesPerPacket = 30;

    // Each record is 23 characters and goes out as "23," plus the record, 26 bytes, so replies
    // held to 30 bytes carry one record each.
    log.Run();
    Assert.False(log.Error, log.Status);
    Assert.Equal("Reached end time.", log.Status);
    Assert.Equal(new string[] { "01/02/2026,11:00:00,2.5", "01/02/2026,12:00:00,3.5", "01/02/2026,13:00:00,4.5" },
      File.ReadAllLines(log.OutputFile));

    // A missing log gets code 1 from the slave, which the action must report as an error with this
    // status.
    log.LogFile = "missing";
    log.Run();
    Assert.True(log.Error);
    Assert.Equal("Device reports log not found.", log.Status);
  }
}
