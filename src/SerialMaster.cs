/*
 * Helpers for a Modbus master on a serial link. Small packet types put a device ID and a write
 * function code in their two header bytes. The Modbus wrapper stops recording and reboots through
 * holding registers. Three device actions (file get, log download, file send) send ASCII commands
 * in user-defined function packets through a SerialMaster. They parse the comma-separated replies
 * at fixed offsets after the two header bytes and report progress through status, CurrentPacket
 * and TotalPackets. Each action loops until it finishes, sets its error flag or is cancelled.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Text;
using System.Globalization;
using Garvevex.SerialComm;

namespace Garvevex.Modbus
{
/// <summary>
/// Builds a packet whose two header bytes are the device ID and the write-multiple-coils function
/// code; the register packets below use the same two-byte layout.
/// </summary>
public class WriteMultipleCoilsPacket : Packet 
{
  /// <summary>
  /// Byte 0 stays zero here because a new byte array starts zeroed, so this form carries device ID
  /// 0.
  /// </summary>
  public WriteMultipleCoilsPacket()
  {
    data = new byte[2];
    data[1] =(byte)EFunctionCodes.WRITE_MULTIPLE_COILS;
	}

	public WriteMultipleCoilsPacket(int DeviceID )
	{
    data = new byte[2];
    // The cast keeps only the low eight bits of DeviceID, so 300 becomes 44.
    data[0] = (byte)DeviceID;
    data[1] =(byte)EFunctionCodes.WRITE_MULTIPLE_COILS;
	}

}


/// <summary>
/// Same two-byte header as the coils packet, with the write-single-register code in byte 1.
/// </summary>
public class WriteSingleRegisterPacket : Packet 
{
  public WriteSingleRegisterPacket()
	{
    data = new byte[2];
    data[1] =(byte)EFunctionCodes.WRITE_SINGLE_REGISTER;
  }

  public WriteSingleRegisterPacket(int DeviceID)
  {
    data = new byte[2];
    data[0] = (byte)DeviceID;
    data[1] =(byte)EFunctionCodes.WRITE_SINGLE_REGISTER;
  }
}


/// <summary>
/// Same two-byte header, carrying the write-multiple-registers code in byte 1.
/// </summary>
public class WriteMultipleRegistersPacket : Packet 
{
  public WriteMultipleRegistersPacket()
  {
    data = new byte[2];
    data[1] =(byte)EFunctionCodes.WRITE_MULTIPLE_REGISTERS;
  }

  public WriteMultipleRegistersPacket(int DeviceID)
  {
    data = new byte[2];
    data[0] = (byte)DeviceID;
    data[1] =(byte)EFunctionCodes.WRITE_MULTIPLE_REGISTERS;
  }
}




//----------------------------------------------------------------------
// Master port stuff
//

/// <summary>
/// Summary description for Modbus.
/// </summary>
public class ModbusException : System.ApplicationException 
{
	/// <summary>
	/// The three constructors only forward to ApplicationException, so the type adds no state of
	/// its own.
	/// </summary>
	public ModbusException() : base()
	{

	}

	public ModbusException(string message) : base(message)
	{

	}

	public ModbusException(string message, System.Exception inner) : base(message, inner)
	{

	}

}

//---------------------------------------------------

public class Modbus
{
  /// <summary>
  /// Port that every register read and write below goes through; each public method throws
  /// ApplicationException when it is null.
  /// </summary>
  protected SerialMaster mstr;

  //---------------------------------------------------------------
  //GENERAL mehtods not supported by the underlying serial master port
  //---------------------------------------------------------------

  //returns true on success.
  public bool StopRecording()
  {
    // Holding register 1007 is read first, and 0 is written to register 1006 only when it reads 1.
    // Register 1007 is then polled every 100 ms for up to 90 seconds while it stays 1. The result
    // is true only when the last read is 0, so a timeout or any other value gives false.
    if( mstr == null )throw new System.ApplicationException("Internal error, no master port defined!");

    ushort[] regs =  mstr.ReadHoldingRegisters(1007, 1);
    if(regs[0] == 1)
    {
      //issue stop recording command   
      mstr.WriteRegister(1006, 0);
    }
    //wait up to 90 secs to see if stop recording completes
    int exitTime = Environment.TickCount;
    // Subtracting two tick counts keeps the elapsed time right even when Environment.TickCount
    // wraps past int.MaxValue.
    while( regs[0] == 1 && (Environment.TickCount - exitTime) < 90000 )
    {
      System.Threading.Thread.Sleep(100);
      regs =  mstr.ReadHoldingRegisters(1007, 1);
    }
    return regs[0] == 0;
  }

  public void Reboot()
  {
    if( mstr == null )throw new System.ApplicationException("Internal error, no master port defined!");

    // Writes 1 to holding register 1007; any exception from the write is swallowed, so the caller
    // gets no error even if the device never answered.
    try 
    {
      mstr.WriteRegister(1007, 1);
    }
    catch 
    {

    }

  }

  //---------------------------------------------------------------
  // MANDATORY methods (throws exception if there is an error)
  //---------------------------------------------------------------


  public Modbus(SerialMaster mstr)
  {
    // A null port is accepted here and only rejected when StopRecording or Reboot is called.
    this.mstr = mstr;
  }



}

/**********************************************************************************************/

public class FileGet : Garvevex.DeviceActions.FileGet
{
  /// <summary>
  /// Bytes asked for per GF command; -1, the constructor default, sends '*' in place of a count.
  /// </summary>
  protected int dataBytesPerPacket;

  //input
  public int DataBytesPerPacket { get{return this.dataBytesPerPacket;} set{this.dataBytesPerPacket = value;}}

  //output
  protected int recordNum;
  public int BytesReceived {get{return this.bytesReceived;}}
  public int FileSize {get{return this.fileSize;}}
  //general status
  public override int CurrentPacket{get{return this.recordNum;}}
  public override int TotalPackets{get{return this.totalRecords;}}

  //transient vars
  protected int totalRecords;
  protected int bytesReceived;
  protected int fileSize;

  /// <summary>
  /// Port set by the constructor and used for every GF exchange.
  /// </summary>
  SerialMaster mstr;
		




  /// <summary>
  /// Counters return to zero before a transfer; fileSize must be 0 because GetFile only takes the
  /// reported size while it is still 0.
  /// </summary>
  protected override void InitStateVars()
  {
    base.InitStateVars();
    this.recordNum = 0;
    this.totalRecords = 0;
    this.bytesReceived = 0;
    this.fileSize = 0;
  }

  protected override void GetFile()
  {
    bool done = false;


    while(!done && !this.error && !cancel)
    {
      //issue GF packet
      Packet pack = new Packet(this.mstr.DeviceID, EFunctionCodes.USER_DEFINED_CODE);

      string request;
      // With 1000-byte chunks and a 2500-byte file, offsets 0 and 1000 take the last branch and
      // ask for 1000 bytes; at offset 2000 only 500 remain, so the middle branch asks for 500.
      if(dataBytesPerPacket == -1)
      {
        request = "GF," + this.remoteFile + "," + this.bytesReceived + ",*";
      }
      else if(dataBytesPerPacket != -1 && bytesReceived>0 && fileSize - bytesReceived < dataBytesPerPacket)
      {
        //special case, grab whatever is not yet downloaded
        int numBytesRequested = fileSize - bytesReceived;
        request = "GF," + this.remoteFile + "," + this.bytesReceived + "," + numBytesRequested;
      }
      else
      {
        request = "GF," + this.remoteFile + "," + this.bytesReceived + "," + this.dataBytesPerPacket;
      }
      pack.AddString(request);

      Packet resp = new Packet();
      // resp is filled in by SendPacket, and everything below reads only resp.data.
      mstr.SendPacket(pack, resp);

      //parse name and resp code
      //GF,<Filename>,<FileStartPosition>,<NumBytes<data>
      //GFR,<Resp code>,<NumBytesInFile>,<Filestartpos(response)>,<NumBytes><data>
      if(resp.data.Length < 15)
      {
        // A reply shorter than 15 bytes is rejected before any fixed offset is read.
        status = "Error in received packet (exception response?).";
        this.error = true;
      }
      else
      {
        // Reply text starts at byte 2, after the device ID and function code: bytes 2-5 hold
        // 'GFR,', byte 6 the one-character response code and byte 7 its comma, so the fields begin
        // at byte 8.
        Encoding encoderResp = Encoding.ASCII;
        string respStr = encoderResp.GetString(resp.data, 2, 4);
        if(respStr != "GFR,")
        {
          this.status = "GFR not found.";
          this.error = true;
        }
        else
        {
          respStr = encoderResp.GetString(resp.data, 6, 1);
          // Codes 0 and 2 both carry data; 2 also sets done, but the data in that same reply is
          // still parsed and written.
          if(respStr != "0" && respStr != "2")
          {
            if(respStr == "1")
            {
              this.status = "File not found.";
              this.error = true;
            }
            else if(respStr == "7")
            {
              this.status = "Command format error.";
              this.error = true;
            }
            else 
            {
              this.status = "Unexpected response code.";
              this.error = true;
            }
          }
          else
          {
            if(respStr == "2")
            {
              done = true;
            }

            //get filesize
            int ptr = 8;
            // Scans from byte 8 for the comma that ends the file-size field; ptr becomes -1 if the
            // array ends first.
            while(ptr<resp.data.Length && ptr != -1)
            {
              if(resp.data[ptr] == (byte)','){break;}
              ptr++;
              if(ptr >= resp.data.Length)ptr = -1;
            }
            if(ptr < 0)
            {
              this.status = "Failed finding totalbytes in resp.";
              this.error = true;
            }
            else
            {
              respStr = encoderResp.GetString(resp.data, 8, ptr - 8);
              // Only the first reply sets fileSize and totalRecords; every later reply must report
              // the same size or the transfer stops.
              if(fileSize == 0)
              {
                this.fileSize =  System.Convert.ToInt32(respStr);

                //update totals
                // Counted as FileSend counts them: a last, partial chunk adds one, so a 5000 byte
                // file in 2048 byte chunks gives 2 + 1 = 3 packets and 4096 bytes give 2. With -1
                // as the chunk size (max per packet) TotalPackets is 1.
                this.totalRecords = (dataBytesPerPacket == -1?1:fileSize/dataBytesPerPacket + ((fileSize%dataBytesPerPacket>0)?1:0));
              }
              else if(this.fileSize != System.Convert.ToInt32(respStr))
              {
                this.status = "Size of file changed. Aborting get.";
                this.error = true;
                return;
              }

              //segment 2
              int seg2Start = ptr = ptr+1;
              while(ptr<resp.data.Length && ptr != -1)
              {
                if(resp.data[ptr] == (byte)','){break;}
                ptr++;
                if(ptr >= resp.data.Length)ptr = -1;
              }
              if(ptr < 0)
              {
                this.status = "Failed finding start byte in resp.";
                this.error = true;
              }
              else
              { 
                respStr = encoderResp.GetString(resp.data, seg2Start, ptr - seg2Start);
                int start =  System.Convert.ToInt32(respStr);
                if(start !=  this.bytesReceived)
                {
                  this.status = "Unexpected start. Expected " + this.bytesReceived + ", received " + start;
                  this.error = true;
                  return;
                }

                //segment 3
                int seg3Start = ptr = ptr+1;
                while(ptr<resp.data.Length && ptr != -1)
                {
                  if(resp.data[ptr] == (byte)','){break;}
                  ptr++;
                  if(ptr >= resp.data.Length)ptr = -1;
                }
                if(ptr < 0)
                {
                  this.status = "Failed finding numbytes in resp.";
                  this.error = true;
                }
                else
                {
                  respStr = encoderResp.GetString(resp.data, seg3Start, ptr - seg3Start);
                  int numBytes =  System.Convert.ToInt32(respStr);
                  // After the count's comma come the data bytes and then two trailing bytes, so
                  // the data length is Length - ptr - 3; for example, Length 60 with the comma at
                  // 20 leaves 37 data bytes.
                  if(numBytes !=  resp.data.Length - ptr -3)
                  {
                    this.status = "Num bytes mismatch. Claimed  " + numBytes + ", actual " + (resp.data.Length - ptr - 3);
                    this.error = true;
                    return;
                  }
                  this.bytesReceived+=numBytes;
                  //write it out
                  if(this.recordNum++ == 0)
                  {
                    // On the first chunk recordNum is still 0 before its increment, so an existing
                    // local file is deleted and later chunks append to a fresh one.
                    if(File.Exists(localFile))File.Delete(localFile);
                  }
                  // The file is opened and closed for every chunk, so data already written stays
                  // on disk if a later reply fails.
                  FileStream outputFileStream = new FileStream(localFile,FileMode.Append);
                  BinaryWriter outputFileWriter = new BinaryWriter(outputFileStream);

                  // ++ptr moves from the comma to the first data byte.
                  outputFileWriter.Write(resp.data,++ptr, numBytes);
                  outputFileWriter.Close();
                  outputFileStream.Close();
                  status = this.bytesReceived + " of " + fileSize + " (bytes)";
                  // This also ends the loop when the byte count reaches the size, even if the
                  // device never sent code 2.
                  if(this.fileSize == this.bytesReceived)
                  {
                    done = true;
                  }

                }
              }
            }
          }
        }
      }



    }

  }
  public FileGet(SerialMaster mstr)
  {
    this.dataBytesPerPacket = -1;//go for max data bytes allowed
    this.mstr = mstr;
  }
}

/**********************************************************************************************/

public class LogDownload  : Garvevex.DeviceActions.LogDownload
{
  /// <summary>
  /// Byte limit sent in each GL request; the constructor sets 2048.
  /// </summary>
  protected int dataBytesPerPacket;
  public int DataBytesPerPacket { get{return this.dataBytesPerPacket;} set{this.dataBytesPerPacket = value;}}
  /// <summary>
  /// Index of the next record to request, taken from the reply's record position plus the records
  /// written from that reply.
  /// </summary>
  protected int recordNum;
  public override int CurrentPacket{get{return this.recordNum;}}

  SerialMaster mstr;


  /// <summary>
  /// Appends log records to outputFile as text lines, asking for them in batches with GL commands.
  /// Each GL command carries the log name, the start time, the next record index and the byte
  /// limit. The loop runs until the device sends code 6, a record passes endTime, an error is set
  /// or the transfer is cancelled. Any exception sets status to its message and sets error, and the
  /// writer is closed in finally.
  /// </summary>
  protected override void Download()
  {
    FileStream outputFileStream = null;
    StreamWriter outputFileWriter = null;

    try
    {
      bool done = false;
      int totalBytes = 0;


      // FileMode.Append keeps output from earlier runs, and FileShare.Delete lets another process
      // delete the file while it is held open.
      outputFileStream = new FileStream(this.outputFile,FileMode.Append,FileAccess.Write,FileShare.Delete);//note this may throw exception if already open (by someone else)
      outputFileWriter = new StreamWriter(outputFileStream);
      while(!done && !this.error && !cancel)
      {
        Packet pack = new Packet(
          this.mstr.DeviceID,
          EFunctionCodes.USER_DEFINED_CODE);
        Packet resp = new Packet();

        status = "Record #" + recordNum + ", total bytes = " + totalBytes;

        //GL,<Filenamestdesc>,<lastLoggedTime>,<recordnum>,<maxbytestoreturn>
        DateTimeFormatInfo dtfi = new CultureInfo("en-US", false ).DateTimeFormat;
        // The fixed en-US format info and the MM/dd/yyyy HH:mm:ss pattern keep the date text the
        // same under any local culture; the same format info parses the record dates below.
        string request = "GL," + logFile.ToString() + "," + this.startTime.ToString("MM/dd/yyyy HH:mm:ss",dtfi) + "," + this.recordNum + "," + dataBytesPerPacket;



        pack.AddString(request);

        try
        {
          mstr.SendPacket(pack, resp);
        }
        catch
        {
          //WORKAROUND for DataMods master port bug
          //retry one time on exception (sometimes device won't ACK)
          Trace.WriteLine("Retrying packet " + recordNum + " to device ID " + mstr.DeviceID );
          pack = new Packet(
            this.mstr.DeviceID,
            EFunctionCodes.USER_DEFINED_CODE);
          pack.AddString(request);
          resp = new Packet();

          // A second failure is not caught here, so it reaches the outer catch and ends the
          // download with error set.
          mstr.SendPacket(pack, resp);
        }
        //parse name and resp code
        //GL,<Filenamestdesc>,<recordnum>,<maxbytestoreturn>
        //GLR,<Resp code>,<RecordPosition>,<SizeOfThisRecInChars>,<Separater>,<Record>,....
        //with separate date-time:
        //GLR,<Resp code>,<RecordPosition>,<SizeOfThisRecInChars>,<Separater>,<Record>........

        if(resp.data.Length < 10)
        {
          status = "Packet too small.";
          this.error = true;
        }
        else
        {
          Encoding encoderResp = Encoding.ASCII;
          // Same offsets as the GF replies: 'GLR,' at bytes 2-5 and the code at byte 6.
          string respStr = encoderResp.GetString(resp.data, 2, 4);
          if(respStr != "GLR,")
          {
            this.status = "GLR not found.";
            this.error = true;
          }
          else
          {
            respStr = encoderResp.GetString(resp.data, 6, 1);
            // A nonzero code not listed here is an error, so the same request is not sent again
            // and again.
            if(respStr != "0")
            {
              if(respStr == "1")
              {
                this.status = "Device reports log not found.";
                this.error = true;
              }
              else if(respStr == "6")
              {
                this.status = "End of file reached.";
                // Code 6 ends the loop normally without setting error.
                done = true;
              }
              else if(respStr == "7")
              {
                this.status = "Device reports cmd format error.";
                this.error = true;
              }
              else
              {
                this.status = "Unexpected response code.";
                this.error = true;
              }
            }
            else
            {
              // The record-position field runs from byte 8 to the next comma and must equal the
              // recordNum just requested.
              int ptr = 8;
              while(ptr<resp.data.Length && ptr != -1)
              {
                if(resp.data[ptr] == (byte)','){break;}
                ptr++;
                if(ptr >= resp.data.Length)ptr = -1;
              }
              if(ptr < 0)
              {
                this.status = "Failed finding bytepos in resp.";
                this.error = true;
              }
              else
              { 
                respStr = encoderResp.GetString(resp.data, 8, ptr - 8);
                int pos =  System.Convert.ToInt32(respStr);
                if(pos !=  this.recordNum)
                {
                  this.status = "Wrong record received.";
                  Trace.WriteLine(this.status);

                    this.error = true;
                    // This break leaves the outer request loop, so recordNum is not updated.
                    break;

                }
                else
                {
                  int segLen = 0;
                  int numRecsThisPacket = 0;
                  // The last two bytes are never record data, so a comma that close to the end
                  // leaves no data section.
                  if(ptr + 1 >= resp.data.Length - 2)
                  {
                    this.status = "Received packet contains no data section.";
                    Trace.WriteLine(this.status);

                    this.error = true;
                    break;
                  }
                  else
                  {
                    //parse all the records from this packet
                    while((ptr += 1) < resp.data.Length - 2)
                    {
                      //parse record
                      int ptrBegin = ptr;
                      // Each record is '<length>,<text>'. For '5,abcde' starting at byte 10, the
                      // comma is at 11 and the text fills 12-16. ptr += segLen then lands on 16,
                      // and the outer loop's ptr += 1 moves it to 17, the next length.
                      while(ptr<resp.data.Length -2 && ptr != -1)
                      {
                        if(resp.data[ptr] == (byte)','){break;}
                        ptr++;
                        if(ptr >= resp.data.Length)ptr = -1;
                      }
                      if(ptr < 0)
                      {
                        //unexpexted, must move on
                        this.status = "Failed finding next numbytes.";
                        this.error = true;
                        break;
                      }
                      else
                      { 
                        respStr = encoderResp.GetString(resp.data, ptrBegin, ptr - ptrBegin);
                        segLen =  System.Convert.ToInt32(respStr);
                        // totalBytes adds the declared length even if the record is rejected next;
                        // it feeds only the status text.
                        totalBytes += segLen;
                        // The record must fit before the two trailing bytes.
                        if(resp.data.Length - 2 - ptr < segLen)
                        {
                          this.status = "Data section not sized to numbytes.";
                          this.error = true;
                          break;
                        }
                        else
                        {
                          string record = encoderResp.GetString(resp.data, ptr+1, segLen);
                          // The first 19 characters are taken as the timestamp, the length of
                          // MM/dd/yyyy HH:mm:ss.
                          string dateStr = record.Substring(0, record.Length >= 19?19:record.Length);
                          if(dateStr.Length < 19)
                          {
                            Trace.WriteLine("Unexpected date string length, potential failure: " + dateStr);
                          }
                          DateTime currDate;
                          try
                          {
                            currDate = DateTime.Parse(dateStr, dtfi);
                            if(separateDateTime)
                            {
                              // Character 10, between the date and the time, becomes a comma when
                              // separateDateTime is set and a space otherwise. A record shorter
                              // than 11 characters makes Substring throw, which the catch reports
                              // as a date failure.
                              record = record.Substring(0,10) + "," + record.Substring(11);
                            }
                            else
                            {
                              record = record.Substring(0,10) + " " + record.Substring(11);
                            }
                          }
                          catch
                          {
                            this.status = "Failed to parse date in record# " + recordNum.ToString() 
                              + " : \"" + dateStr.ToString() + "\"";
                            this.error = true;
                            break;
                          }
                          // An endTime equal to the zero DateTime turns this check off; otherwise
                          // the first record later than endTime ends the download and is not
                          // written.
                          if(endTime > new DateTime(0) && currDate > endTime)
                          {
                            this.status = "Reached end time.";
                            done = true;
                            break;
                          }
                          else
                          {
                            if(!done)
                            {
                              //write record
                              outputFileWriter.WriteLine(record);
                              numRecsThisPacket++;
                            }
                          }
                          //update for next parse
                          ptr+=segLen;
                        }
                      }
                    }//while
                  }
                  // The next request starts right after the last record written, for example
                  // position 40 with 12 records written gives 52.
                  this.recordNum = pos + numRecsThisPacket;
                }
              }
            }
          }
        }





      }
    }
    catch(System.Exception e)
    {
      this.status = e.Message;
      this.error = true;      
    }
    finally
    {
      if(outputFileWriter != null)outputFileWriter.Close();
    }

  }

  /// <summary>
  /// The default endTime is the moment of construction, so records logged after that stop the
  /// download unless endTime is changed. The other defaults are log 'data', output
  /// '\\mbexport.txt', the zero DateTime as start, and 2048 bytes per reply.
  /// </summary>
  public LogDownload(SerialMaster mstr)
  {
    this.logFile = "data";
    this.outputFile = "\\mbexport.txt";
    this.startTime = new DateTime();
    this.endTime = DateTime.Now;
    this.dataBytesPerPacket = 0x800;//2048
    this.mstr = mstr;
    this.recordNum = 0;

  }
}

/**********************************************************************************************/

public class FileSend : Garvevex.DeviceActions.FileSend
{
  /// <summary>
  /// When set, each chunk is cut back to end just after its last LF byte.
  /// </summary>
  protected bool breakOnEOL;
  //input
  public bool BreakOnEOL { get{return this.breakOnEOL;} set{this.breakOnEOL = value;}}
  protected int dataBytesPerPacket;
  /// <summary>
  /// Values of zero or less are ignored, so the setter cannot reach the single-shot mode that a
  /// negative field value gives SendFile.
  /// </summary>
  public int DataBytesPerPacket { get{return this.dataBytesPerPacket;} set{if(value > 0)this.dataBytesPerPacket = value;}}

  //output
  protected int recordNum;
  public int BytesSent {get{return this.bytesSent;}}
  public int FileSize {get{return this.fileSize;}}
  //general status
  public override int CurrentPacket{get{return this.recordNum;}}
  public override int TotalPackets{get{return this.totalRecords;}}

  //transient vars
  protected int totalRecords;
  protected int bytesSent;
  protected int fileSize;

  SerialMaster mstr;

		




  /// <summary>
  /// bytesSent and fileSize start at zero here; SendFile sets both again after reading the file.
  /// </summary>
  protected override void InitStateVars()
  {
    base.InitStateVars();
    this.recordNum = 0;
    this.totalRecords = 0;
    this.bytesSent = 0;
    this.fileSize = 0;
  }

  /// <summary>
  /// Reads the whole local file into memory, then sends it in SF chunks, each carrying its offset
  /// and length. bytesSent advances only after the device echoes both back, and the loop stops when
  /// all bytes are sent or on error or cancel.
  /// </summary>
  protected override void SendFile()
  {
    // The file is only read, so a read-only file can be sent too.
    FileStream inputFileStream = new FileStream(this.localFile,FileMode.Open,FileAccess.Read);
    BinaryReader inputFileReader = new BinaryReader(inputFileStream);
    byte[] inputFileData = new byte[(int)inputFileStream.Length];
    inputFileReader.Read(inputFileData, 0, (int)inputFileStream.Length);
    this.bytesSent = 0;
    this.fileSize = (int)inputFileStream.Length;
    inputFileReader.Close();
    inputFileStream.Close();

    //how many packets will i send?
    if(dataBytesPerPacket < 0)
    {
      this.totalRecords = 1;//special case for single shot
    }
    else
    {
      // With the default 1024 bytes, a 3000-byte file gives 2 + 1 = 3 packets; breakOnEOL can
      // shorten chunks, so more may actually be sent.
      this.totalRecords = this.fileSize/this.dataBytesPerPacket + ((this.fileSize%this.dataBytesPerPacket>0)?1:0);
    }

    while(inputFileData.Length > this.bytesSent && !this.error && !cancel)
    {
      Packet pack = new Packet(
        this.mstr.DeviceID,
        EFunctionCodes.USER_DEFINED_CODE);
      // The packet size is the remainder when less than one chunk is left, the whole file when
      // dataBytesPerPacket is negative, and otherwise one full chunk; for example, 3000 bytes at
      // 1024 go out as 1024, 1024 and 952.
      Packet resp = new Packet();

      //calculate packet size to ensure we don't overflow file
      int packetSize = ((inputFileData.Length - this.bytesSent) < dataBytesPerPacket ? (inputFileData.Length - this.bytesSent):  (dataBytesPerPacket < 0 ? this.fileSize : dataBytesPerPacket));

      //readjust packet to end at crlf -- so break char isn't split
      if(breakOnEOL)
      {
        int maxPacketSize = packetSize;
        // Scans backward from the chunk end. With bytesSent 0, size 1024 and the last LF at index
        // 999, the scan stops at ends 1000 and the chunk shrinks to 1000 bytes. With no LF in the
        // chunk, it keeps its full size.
        for(int ends = this.bytesSent+packetSize; ends > this.bytesSent; ends-- )
        {
          if(inputFileData[ends-1] == System.Convert.ToByte(ASCII.LF))
          {
            packetSize = ends-this.bytesSent;
            break;
          }
        }
        if(packetSize <= 0)
        {
          packetSize = maxPacketSize;
        }
      }


      // Counts the packet before it is sent, so CurrentPacket includes a chunk that then fails.
      this.recordNum++;

      status = this.bytesSent + " of " + this.fileSize + " (bytes)";

      //SF,<Filename>,<FileStartPosition>,<NumBytes>,<data>
      string request = "SF," + this.remoteFile + "," + this.bytesSent + "," + packetSize + ",";


      //SF command
      pack.AddString(request);
      //add data
      pack.AddData(inputFileData, bytesSent, packetSize);
		
      //send command
      mstr.SendPacket(pack, resp);

      //parse name and resp code
      //SF,<Filename>,<FileStartPosition>,<NumBytes>,<data>
      //SFR,<Resp code>,<Filestartpos(response)>,<NumbytesWritten>
      if(resp.data.Length < 13)
      {
        status = "Error in received packet (exception response?).";
        this.error = true;
      }
      else
      {
        Encoding encoderResp = Encoding.ASCII;
        // 'SFR,' sits at bytes 2-5 and the code at byte 6, as in the other replies.
        string respStr = encoderResp.GetString(resp.data, 2, 4);
        if(respStr != "SFR,")
        {
          this.status = "SFR not found.";
          this.error = true;
        }
        else
        {
          respStr = encoderResp.GetString(resp.data, 6, 1);
          // Any nonzero code is a failure, so bytesSent never advances past an unconfirmed chunk.
          if(respStr != "0")
          {
            if(respStr == "3")
            {
              this.status = "Write failed on target.";
              this.error = true;
            }
            else if(respStr == "4")
            {
              this.status = "Gap at end of file."; 
              this.error = true;

            }
            else if(respStr == "5")
            {
              this.status = "Failed to open for write."; 
              this.error = true;

            }
            else if(respStr == "7")
            {
              this.status = "Command format error.";
              this.error = true;
            }
            else
            {
              this.status = "Unexpected response code.";
              this.error = true;
            }
          }
          else
          {
            // The position field runs from byte 8 to the next comma and must equal bytesSent.
            int ptr = 8;
            while(ptr<resp.data.Length && ptr != -1)
            {
              if(resp.data[ptr] == (byte)','){break;}
              ptr++;
              if(ptr >= resp.data.Length)ptr = -1;
            }
            if(ptr < 0)
            {
              this.status = "Failed finding bytepos in resp.";
              this.error = true;
              // The break leaves the send loop at once, before the offset is advanced.
              break;
            }
            else
            { 
              respStr = encoderResp.GetString(resp.data, 8, ptr - 8);
              int bytePos =  System.Convert.ToInt32(respStr);
              if(this.bytesSent !=  bytePos)//checks for error
              {
                this.status = "Unexpected bytepos: expected " + this.bytesSent + ", received " + bytePos;
                this.error = true;
                break;
              }
              else
              {
                ptr+=1;
                // The written count runs from after that comma to two bytes before the end and
                // must equal packetSize, so a partial write counts as an error.
                respStr = encoderResp.GetString(resp.data, ptr, resp.data.Length - ptr - 2);
                int numbytes =  System.Convert.ToInt32(respStr);
                if(numbytes !=  packetSize)//checks for error
                {
                  this.status = "Unexpected numbytes: expected " + packetSize + ", received " + numbytes;
                  this.error = true;
                  break;
                }
                //else success
              }
            }
          }
        }
      }

      if(!this.error)
      {
        // Only a confirmed chunk moves the offset; an error leaves bytesSent at the start of the
        // chunk that failed.
        this.bytesSent+=packetSize;
      }

    }

  }
  public FileSend(SerialMaster mstr)
  {
    // By default each SF command carries 1024 data bytes.
    this.dataBytesPerPacket = 0x400;
    this.mstr = mstr;
  }
}

/**********************************************************************************************/


public enum EFunctionCodes : byte
  {
      /// <summary>
      /// Standard Modbus function codes; USER_DEFINED_CODE carries the GF, GL and SF text commands
      /// used above.
      /// </summary>
      READ_COIL_STATUS = 0x01,
      READ_INPUT_STATUS = 0x02,
      READ_HOLDING_REGISTERS = 3,
      READ_INPUT_REGISTERS = 4,
      WRITE_SINGLE_COIL = 5,
      WRITE_SINGLE_REGISTER = 6,
      DIAGNOSTICS = 8,
      WRITE_MULTIPLE_COILS = 0x0f,
      WRITE_MULTIPLE_REGISTERS = 0x10,
      USER_DEFINED_CODE = 0x41
}



public enum EProtocols { RTU, ASCII}
/// <summary>
/// Parity values are fixed at 0, 1 and 2.
/// </summary>
public enum EParities { None=0, Odd=1, Even=2 }


public delegate void UpdateDelegate();



}
