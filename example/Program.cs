// Writes a few holding registers to a device over a network link, reads them back and prints them.
// Run as: mono Example.exe HOST PORT
using System;
using Garvevex.Modbus;

class Program
{
  static void Main(string[] args)
  {
    SerialMasterIP master = new SerialMasterIP();
    master.IPAddress = args[0];
    master.IPPort = int.Parse(args[1]);
    // An RTU reply over the network ends when no byte comes for TimeoutMS, so keep it short.
    master.TimeoutMS = 300;
    master.Open();

    ushort[] written = { 1234, 5678, 42 };
    master.WriteRegisters(10, written.Length, written);
    Console.WriteLine("Wrote registers 10-12: " + string.Join(", ", written));

    ushort[] read = master.ReadHoldingRegisters(10, written.Length);
    Console.WriteLine("Read registers 10-12:  " + string.Join(", ", read));
    master.Close();
  }
}
