// Stand-in for the maker's device-action library Garvevex.DeviceActions, which no registry serves:
// the abstract bases that the Modbus actions derive from, with the state they share and Run() as
// the caller's way in. Run() works on the caller's thread, so its exceptions reach the caller.
using System;

namespace Garvevex.DeviceActions
{
  public abstract class DeviceAction
  {
    protected bool cancel;
    protected bool error;
    protected string status;

    public virtual int CurrentPacket { get { return 0; } }
    public virtual int TotalPackets { get { return 0; } }

    public string Status { get { return this.status; } }
    public bool Error { get { return this.error; } }

    protected virtual void InitStateVars()
    {
      this.cancel = false;
      this.error = false;
      this.status = "";
    }

    // Each base hands this on to the action its subclasses write.
    protected abstract void Act();

    public void Run()
    {
      InitStateVars();
      Act();
    }

    public void Cancel()
    {
      this.cancel = true;
    }
  }

  public abstract class TimeSync : DeviceAction
  {
    protected TimeSpan localTimeOffset;

    public TimeSpan LocalTimeOffset { get { return this.localTimeOffset; } set { this.localTimeOffset = value; } }

    protected abstract void Sync();

    protected override void Act() { Sync(); }
  }

  // What a get and a send share: the file on each side.
  public abstract class FileAction : DeviceAction
  {
    protected string localFile;
    protected string remoteFile;

    public string LocalFile { get { return this.localFile; } set { this.localFile = value; } }
    public string RemoteFile { get { return this.remoteFile; } set { this.remoteFile = value; } }
  }

  public abstract class FileGet : FileAction
  {
    protected abstract void GetFile();

    protected override void Act() { GetFile(); }
  }

  public abstract class FileSend : FileAction
  {
    protected abstract void SendFile();

    protected override void Act() { SendFile(); }
  }

  public abstract class LogDownload : DeviceAction
  {
    protected string logFile;
    protected string outputFile;
    protected DateTime startTime;
    protected DateTime endTime;
    protected bool separateDateTime;

    public string LogFile { get { return this.logFile; } set { this.logFile = value; } }
    public string OutputFile { get { return this.outputFile; } set { this.outputFile = value; } }
    public DateTime StartTime { get { return this.startTime; } set { this.startTime = value; } }
    public DateTime EndTime { get { return this.endTime; } set { this.endTime = value; } }
    public bool SeparateDateTime { get { return this.separateDateTime; } set { this.separateDateTime = value; } }

    protected abstract void Download();

    protected override void Act() { Download(); }
  }
}
