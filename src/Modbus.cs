/*
 * Acts as a Modbus master over a serial port or an IP-backed port: every function-code method
 * builds a request packet and passes it to SendPacket, which sends it and reads, checks and
 * returns the reply. SendPacket holds a per-master lock, so each master runs one request/response
 * exchange at a time, and it updates shared counters and the optional text history. TimeSync uses
 * the master's register writes to set a device's clock from the local time plus an offset.
 * Constructors run Init, which creates the port and applies its settings. Open applies the
 * settings again before opening, so changes made after construction reach the port.
 */
#define TRACE
using System;
using System.Threading;
using System.Diagnostics;
using Garvevex.SerialComm;
using System.Runtime.Serialization;
using System.Text;

namespace Garvevex.Modbus
{
	using DeviceActions;

	#region Timesync

	public class TimeSync : DeviceActions.TimeSync
	{
		/// <summary>
		/// Supplied by the constructor; each sync sends its two writes through this master, using
		/// its default device ID and timeout.
		/// </summary>
		SerialMaster mstr = null;

		protected override void Sync()
		{
			// Waits out seconds 58 and 59 so the seconds write and the full time write that follow
			// are less likely to fall on different sides of a minute rollover.
			while ( DateTime.Now.Second >= 58 )
				Thread.Sleep( 100 );

			// A cancel raised during the wait ends the sync without writing anything.
			if ( cancel )
				return;

			DateTime localTime = DateTime.Now + LocalTimeOffset;

			// Register 1002 is the seconds slot of the six-register block at 1000 (hour, minute,
			// second, year, month, day), so seconds are set first on their own.
			mstr.WriteRegister( 1002, ( ushort ) localTime.Second );

			// Time is read again because the first write took real time on the wire.
			localTime = DateTime.Now + LocalTimeOffset;

			ushort[] timeVal = new ushort[] { 
				( ushort ) localTime.Hour, ( ushort ) localTime.Minute, 
				( ushort ) localTime.Second, ( ushort ) localTime.Year, 
				( ushort ) localTime.Month, ( ushort ) localTime.Day };

			// One retry with a freshly read time; if the retry also fails, its exception reaches
			// the caller.
			try
			{
				mstr.WriteRegisters( 1000, 6, timeVal );
			}
			catch
			{
				Trace.WriteLine( "Retrying sync time packet." );

				localTime = DateTime.Now + LocalTimeOffset;

				timeVal = new ushort[] { 
				( ushort ) localTime.Hour, ( ushort ) localTime.Minute, 
				( ushort ) localTime.Second, ( ushort ) localTime.Year, 
				( ushort ) localTime.Month, ( ushort ) localTime.Day };

				mstr.WriteRegisters( 1000, 6, timeVal );
			}
		}

		public TimeSync( SerialMaster mstr )
		{
			// A zero offset sends the local clock unchanged.
			localTimeOffset = new TimeSpan( 0 );
			this.mstr = mstr;
		}
	}

	#endregion Timesync

	#region Device class

	/// <summary>
	/// Only configuration fields are serialized; the lock, history, counters and UI callback are
	/// rebuilt in OnDeserializing.
	/// </summary>
	[Serializable]
	public class SerialMaster
	{
		protected SerialPort port;
		/// <summary>
		/// Taken by SendPacket so that concurrent callers cannot interleave their requests and
		/// replies on one port.
		/// </summary>
		[NonSerialized]
		private object lockThis = null;
		protected int deviceID;
		protected EProtocols protocol;
		protected int rtsPreTxDelayMS;
		protected int rtsPostTxDelayMS;
		protected bool waitForDSR;
		protected bool waitForCTS;
		protected int timeoutMS;
		[NonSerialized]
		protected StringBuilder transHistory;
		[NonSerialized]
		protected int numPacketsSent;
		[NonSerialized]
		protected int numPacketsReceived;
		[NonSerialized]
		protected UpdateDelegate UpdateMainUI;

		public SerialPort Port
		{
			get { return this.port; }
			set { this.port = value; }
		}

		public int DeviceID
		{
			get { return this.deviceID; }
			set { this.deviceID = value; }
		}

		public EProtocols Protocol
		{
			get { return this.protocol; }
			// RTU and ASCII use different port timeouts, so changing the protocol reapplies them
			// at once.
			set
			{
				this.protocol = value;
				this.UpdateCommTimeouts();
			}
		}

		public int RTSPreTxDelayMS
		{
			get { return this.rtsPreTxDelayMS; }
			set { this.rtsPreTxDelayMS = value; }
		}

		public int RTSPostTxDelayMS
		{
			get { return this.rtsPostTxDelayMS; }
			set { this.rtsPostTxDelayMS = value; }
		}

		public bool WaitForDSR
		{
			get { return this.waitForDSR; }
			set { this.waitForDSR = value; }
		}

		public bool WaitForCTS
		{
			get { return this.waitForCTS; }
			set { this.waitForCTS = value; }
		}

		public int TimeoutMS
		{
			get { return this.timeoutMS; }
			set { this.timeoutMS = value; }
		}

		public StringBuilder TransHistory
		{
			get { return this.transHistory; }
		}

		public int NumPacketsSent
		{
			get { return this.numPacketsSent; }
		}

		public int NumPacketsReceived
		{
			get { return this.numPacketsReceived; }
		}

		public void InitPort()
		{
			// Keeps the character frame length: RTU with no parity is 1 start + 8 data + 2 stop =
			// 11 bits, the same as 1 + 8 + 1 parity + 1 stop.
			port.Settings.StopBits =
				port.Settings.Parity == Parity.None ? StopBits.Two : StopBits.One;
			port.Settings.ByteSize = ( byte ) ( this.Protocol == EProtocols.RTU ? 8 : 7 );

			port.DetailedSettings.OutCTS = this.WaitForCTS;
			port.DetailedSettings.OutDSR = this.WaitForDSR;
			port.DetailedSettings.OutX = false;
			port.DetailedSettings.InX = false;
			// RTS is not driven automatically because SendPacket raises and drops it by hand
			// around each transmission.
			port.DetailedSettings.RTSControl = RTSControlFlows.Disable;
			port.DetailedSettings.DTRControl = DTRControlFlows.Enable;
			port.DetailedSettings.TxContinueOnXOff = true;
			port.DetailedSettings.DSRSensitive = false;

			UpdateCommTimeouts();
		}

		public void Open()
		{
			InitPort();

			port.Open();
		}

		public void Close()
		{
			port.Close();
		}

		public void SendPacket( Packet packetOut, Packet packetResponse )
		{
			this.SendPacket( packetOut, packetResponse, this.TimeoutMS );
		}

		/// <summary>
		/// The check value is appended before any ASCII conversion, and the response object is told
		/// to expect ASCII so it reads the reply in that form. On success packetResponse ends in
		/// RTU form. A write failure, no reply, a bad check or an exception reply throws
		/// ModbusException. Failures after the write are logged to the history before they are
		/// rethrown.
		/// </summary>
		public void SendPacket( Packet packetOut, Packet packetResponse, int timeoutMS )
		{
			lock ( lockThis )
			{
				packetOut.AddCRC();
				if ( this.Protocol == EProtocols.ASCII )
				{
					packetOut.ConvertToASCII();
					packetResponse.Protocol = EProtocols.ASCII;
				}

				if ( UpdateMainUI != null )
					this.UpdateHistory( "--> " + packetOut.ToString() + "\r\n" );

				// Drains stray input first so that leftover bytes are not taken as part of this
				// reply.
				this.WaitForIdle();

				// RTS stays high for the optional pre-delay before writing, and is dropped after
				// the post-delay so the device can answer.
				this.port.RTSEnable = true;

				if ( this.RTSPreTxDelayMS > 0 )
					Thread.Sleep( this.RTSPreTxDelayMS );

				if ( port.Write( packetOut.data ) )
				{
					try
					{
						++this.numPacketsSent;

						if ( this.RTSPostTxDelayMS > 0 )
							Thread.Sleep( this.RTSPostTxDelayMS );
						this.port.RTSEnable = false;

						// Polls for input about 100 times, sleeping timeoutMS/100 each time: 5000
						// ms gives 50 ms sleeps, about 5 s in total. Below 100 ms the sleep is 0.
						int count = 0;
						while ( !port.KeyPressed() )
						{
							Thread.Sleep( timeoutMS / 100 );
							if ( ++count > 100 )
								break;
						}

						if ( port.KeyPressed() )
						{
							// Counted as soon as any byte is waiting, before the reply is checked.
							++numPacketsReceived;
							byte[] bytes = new byte[ 1024 ];
							int byteCnt = 0;
							byte b = 0;

							if ( Protocol == EProtocols.RTU )
							{
								// RTU frames have no end marker; reading stops when Read returns
								// 0, which depends on the port's short RTU read timeouts.
								while ( ( byteCnt = port.Read( bytes ) ) > 0 )
									packetResponse.AddData( bytes, byteCnt );
							}
							else
							{
								// ASCII frames end with a line feed, so reading is byte by byte
								// until one arrives. A full 1024-byte buffer is moved into the
								// packet and the buffer is reused.
								while ( port.Read( ref b ) )
								{
									bytes[ byteCnt++ ] = b;

									if ( b == '\x0A' )
										break;

									if ( byteCnt >= bytes.Length )
									{
										packetResponse.AddData( bytes, byteCnt );
										byteCnt = 0;
									}
								}

								// Adds the bytes that remain, including the final line feed.
								packetResponse.AddData( bytes, byteCnt );
							}

							if ( !packetResponse.IsValidRC() )
								throw new ModbusException( "Response redundancy check failure!" );
							// The function byte of an ASCII reply is still two hex characters, so the exception
							// check reads an RTU copy, which leaves the reply as it arrived for the history.
							Packet rtuResponse = new Packet( packetResponse );
							rtuResponse.ConvertToRTU();
							if ( rtuResponse.IsException() )
								throw new ModbusException( "Exception response: " + rtuResponse.Exception() + "!" );
						}
						else
							throw new ModbusException( "No response from device!" );
					}
					catch ( Exception ex )
					{
						if ( this.UpdateMainUI != null )
							this.UpdateHistory( "<-- " + ex.Message + "\r\n" );

						throw;
					}

					if ( UpdateMainUI != null )
						this.UpdateHistory( "<-- " + packetResponse.ToString() + "\r\n" );

					// Callers always get the binary form, whatever protocol was used on the wire.
					packetResponse.ConvertToRTU();
				}
				else
					throw new ModbusException( "An error occurred writing to the port." );
			} // lock
		}

		// *************************************************************
		// 0x01 : function ReadCoils
		// *************************************************************
		public ReadCoilResponsePacket ReadCoils( int StartAddress, int NumRegisters, int DeviceID, int TimeoutMS )
		{
			// The casts truncate: a DeviceID of 257 is sent as 1, and addresses above 65535 wrap.
			ReadCoilPacket packetOut = new ReadCoilPacket( ( byte ) DeviceID );
			ReadCoilResponsePacket packetResponse = new ReadCoilResponsePacket();

			packetOut.AddUINT16( ( ushort ) StartAddress );
			packetOut.AddUINT16( ( ushort ) NumRegisters );
			this.SendPacket( packetOut, packetResponse, TimeoutMS );

			return ( packetResponse );
		}

		public ReadCoilResponsePacket ReadCoils( int StartAddress, int NumRegisters )
		{
			return this.ReadCoils( StartAddress, NumRegisters, this.DeviceID, this.TimeoutMS );
		}

		// *************************************************************
		//0x02 : function ReadDiscretes
		// *************************************************************
		public ReadDiscreteResponsePacket ReadDiscretes( int StartAddress, int NumRegisters, int DeviceID, int TimeoutMS )
		{
			ReadDiscretePacket packetOut = new ReadDiscretePacket( ( byte ) DeviceID );
			ReadDiscreteResponsePacket packetResponse = new ReadDiscreteResponsePacket();

			packetOut.AddUINT16( ( ushort ) StartAddress );
			packetOut.AddUINT16( ( ushort ) NumRegisters );
			this.SendPacket( packetOut, packetResponse, TimeoutMS );

			return ( packetResponse );
		}

		public ReadDiscreteResponsePacket ReadDiscretes( int StartAddress, int NumRegisters )
		{
			return this.ReadDiscretes( StartAddress, NumRegisters, this.DeviceID, this.TimeoutMS );
		}

		// *************************************************************
		// 0x04 : function ReadInputRegisters
		// *************************************************************
		public ushort[] ReadInputRegisters( int StartAddress, int NumRegisters, int DeviceID, int TimeoutMS )
		{
			ReadInputRegisterPacket packetOut = new ReadInputRegisterPacket( ( byte ) DeviceID );
			ReadRegisterResponsePacket packetResponse = new ReadRegisterResponsePacket();
			// Filled from the reply by index, so the reply has to contain NumRegisters values.
			ushort[] regsRead = new ushort[ NumRegisters ];

			packetOut.AddUINT16( ( ushort ) StartAddress );
			packetOut.AddUINT16( ( ushort ) NumRegisters );
			this.SendPacket( packetOut, packetResponse, TimeoutMS );

			for ( int i = 0; i < NumRegisters; ++i )
				regsRead[ i ] = packetResponse.GetRegister( i );

			return regsRead;
		}

		public ushort[] ReadInputRegisters( int StartAddress, int NumRegisters )
		{
			return this.ReadInputRegisters( StartAddress, NumRegisters,
			  this.DeviceID, this.TimeoutMS );
		}

		// *************************************************************
		// 0x03 : function ReadHoldingRegisters
		// *************************************************************
		public ushort[] ReadHoldingRegisters( int StartAddress, int NumRegisters, int DeviceID, int TimeoutMS )
		{
			ReadHoldingRegisterPacket packetOut = new ReadHoldingRegisterPacket( ( byte ) DeviceID );
			ReadRegisterResponsePacket packetResponse = new ReadRegisterResponsePacket();
			ushort[] regsRead = new ushort[ NumRegisters ];

			packetOut.AddUINT16( ( ushort ) StartAddress );
			packetOut.AddUINT16( ( ushort ) NumRegisters );
			this.SendPacket( packetOut, packetResponse, TimeoutMS );

			for ( int i = 0; i < NumRegisters; ++i )
				regsRead[ i ] = packetResponse.GetRegister( i );

			return regsRead;
		}

		public ushort[] ReadHoldingRegisters( int StartAddress, int NumRegisters )
		{
			return this.ReadHoldingRegisters( StartAddress, NumRegisters,
			  this.DeviceID, this.TimeoutMS );
		}

		// *************************************************************
		// 0x05 : function WriteCoil
		// *************************************************************
		public void WriteCoil( int Coil, bool Value, int DeviceID, int TimeoutMS )
		{
			WriteSingleCoilPacket packetOut = new WriteSingleCoilPacket( ( byte ) DeviceID );
			Packet packetResponse = new Packet();

			packetOut.AddUINT16( ( ushort ) Coil );
			// A single coil takes 0xFF00 for on and 0x0000 for off.
			if ( Value )
				packetOut.AddUINT16( 0xFF00 );
			else
				packetOut.AddUINT16( 0 );

			this.SendPacket( packetOut, packetResponse, TimeoutMS );
		}

		public void WriteCoil( int Coil, bool Value )
		{
			this.WriteCoil( Coil, Value, this.DeviceID, this.TimeoutMS );
		}

		// *************************************************************
		// 0x0F : function WriteCoils
		// *************************************************************
		public void WriteCoils( int StartAddress, int NumCoils, bool[] Values, int DeviceID, int TimeoutMS )
		{
			WriteMultipleCoilsPacket packetOut = new WriteMultipleCoilsPacket( ( byte ) DeviceID );
			Packet packetResponse = new Packet();
			int dataSize;
			byte nextDataByte = 0x00;

			packetOut.AddUINT16( ( ushort ) StartAddress );
			packetOut.AddUINT16( ( ushort ) NumCoils );
			// Rounds up to whole bytes: 10 coils give ((10-1)/8)+1 = 2 data bytes.
			dataSize = ( ( NumCoils - 1 ) / 8 ) + 1;
			packetOut.AddUINT8( ( byte ) dataSize );

			// Coil i sets bit i%8 of its byte, and a byte is sent after every eighth coil and
			// after the last one. With 10 coils where only coils 0 and 9 are on, the bytes are
			// 0x01 and 0x02.
			for ( int i = 0; i < NumCoils; ++i )
			{
				if ( Values[ i ] )
					nextDataByte |= ( byte ) ( 0x01 << ( i % 8 ) );

				if ( ( ( i + 1 ) % 8 == 0 ) || ( i == NumCoils - 1 ) )
				{
					packetOut.AddUINT8( nextDataByte );
					nextDataByte = 0x00;
				}
			}
			this.SendPacket( packetOut, packetResponse, TimeoutMS );
		}

		public void WriteCoils( int StartAddress, int NumCoils, bool[] Values )
		{
			this.WriteCoils( StartAddress, NumCoils, Values, this.DeviceID, this.TimeoutMS );
		}

		// *************************************************************
		//0x06 : function WriteRegister
		// *************************************************************
		public void WriteRegister( int Register, ushort Value, int DeviceID, int TimeoutMS )
		{
			WriteSingleRegisterPacket packetOut = new WriteSingleRegisterPacket( ( byte ) DeviceID );
			Packet packetResponse = new Packet();

			packetOut.AddUINT16( ( ushort ) Register );
			packetOut.AddUINT16( Value );
			this.SendPacket( packetOut, packetResponse, TimeoutMS );
		}

		public void WriteRegister( int Register, ushort Value )
		{
			this.WriteRegister( Register, Value, this.DeviceID, this.TimeoutMS );
		}

		// *************************************************************
		//0x10 : function WriteRegisters  // Write multiple registers
		// *************************************************************
		public void WriteRegisters( int StartAddress, int NumRegisters, ushort[] Values, int DeviceID, int TimeoutMS )
		{
			WriteMultipleRegistersPacket packetOut = new WriteMultipleRegistersPacket( ( byte ) DeviceID );
			Packet packetResponse = new Packet();

			packetOut.AddUINT16( ( ushort ) StartAddress );
			packetOut.AddUINT16( ( ushort ) NumRegisters );
			// The byte count is two per register, so the 6 time registers from TimeSync give 12.
			packetOut.AddUINT8( ( byte ) ( NumRegisters * 2 ) );

			// Appends every element of Values, whatever NumRegisters says.
			foreach ( ushort Value in Values )
				packetOut.AddUINT16( Value );

			this.SendPacket( packetOut, packetResponse, TimeoutMS );
		}

		public void WriteRegisters( int StartAddress, int NumRegisters, ushort[] Values )
		{
			this.WriteRegisters( StartAddress, NumRegisters, Values, this.DeviceID, this.TimeoutMS );
		}

		protected virtual void Init()
		{
			port = new SerialPort();
			port.PortName = "COM1";
			this.DeviceID = 1;
			// Setting Protocol already applies timeouts, but TimeoutMS is still 0 at that point;
			// the InitPort call at the end applies them again with 5000.
			this.Protocol = EProtocols.RTU;

			port.PortName = "COM1";
			// With Parity.None, InitPort picks two stop bits, giving 19200 8N2 for RTU.
			port.Settings.BaudRate = BaudRates.CBR_19200;
			port.Settings.Parity = Parity.None;

			this.RTSPreTxDelayMS = 0;
			this.RTSPostTxDelayMS = 0;
			this.WaitForDSR = false;
			this.WaitForCTS = false;

			this.TimeoutMS = 5000;
			this.UpdateMainUI = null;
			this.transHistory = new StringBuilder();
			this.numPacketsSent = 0;
			this.numPacketsReceived = 0;

			lockThis = new Object();

			this.InitPort();
		}

		protected void UpdateCommTimeouts()
		{
			// Exact type match: only a port whose type is exactly SerialPortIP takes this branch,
			// and it uses TimeoutMS for every nonzero value.
			if ( this.port.GetType() == typeof( SerialPortIP ) )
			{
				port.SetCommTimeouts( ( uint ) this.TimeoutMS, ( uint ) this.TimeoutMS,
					0, ( uint ) this.TimeoutMS, 0 );
				return;
			}

			// Only the first value differs by protocol, 10 for RTU and 1000 for ASCII; the RTU
			// reply loop relies on the short value to end a frame.
			if ( this.Protocol == EProtocols.RTU )
				port.SetCommTimeouts( 10, ( uint ) this.TimeoutMS, 0, ( uint ) this.TimeoutMS, 0 );
			else
				port.SetCommTimeouts( 1000, ( uint ) this.TimeoutMS, 0, ( uint ) this.TimeoutMS, 0 );
		}

		/// <summary>
		/// Does nothing without a UI callback. The callback runs on the calling thread, inside
		/// SendPacket's lock.
		/// </summary>
		protected void UpdateHistory( string str )
		{
			if ( UpdateMainUI != null )
			{
				TransHistory.Append( str );
				UpdateMainUI();
			}
		}

		/// <summary>
		/// Needs 50 ms with no incoming bytes. Each byte that arrives is flushed and the 50 ms
		/// starts over, so a line that keeps sending keeps this method waiting. The thread yields
		/// only while more than 25 ms remain; for the last 25 ms it spins. Differences of TickCount
		/// stay correct across wraparound because int subtraction wraps.
		/// </summary>
		protected void WaitForIdle()
		{
			int WaitForIdleMS = 50;

			int curTickCount = Environment.TickCount;
			// wait 50 ms for start if necessary
			while ( ( Environment.TickCount - curTickCount ) < WaitForIdleMS )
			{
				if ( port.KeyPressed() )
				{
					port.FlushInput();
					curTickCount = Environment.TickCount;

					Trace.WriteLine( "Flushing input chars from device id " + this.DeviceID + " in WaitForIdle()." );
				}
				else if ( ( Environment.TickCount - curTickCount + 25 ) < WaitForIdleMS )
					Thread.Sleep( 0 );
			}
		}

		public SerialMaster()
		{
			this.Init();
		}

		/// <summary>
		/// Init clears UpdateMainUI, so the callback is assigned after it.
		/// </summary>
		public SerialMaster( UpdateDelegate d )
		{
			this.Init();
			this.UpdateMainUI = d;
		}

		/// <summary>
		/// Constructors do not run during deserialization, so the fields that are not serialized
		/// are rebuilt here before the saved fields are filled in.
		/// </summary>
		[OnDeserializing()]
		private void OnDeserializing( StreamingContext sc )
		{
			this.UpdateMainUI = null;
			this.transHistory = new StringBuilder();
			this.numPacketsSent = 0;
			this.numPacketsReceived = 0;
			this.lockThis = new Object();
		}
	} // SerialMaster

	[Serializable]
	public class SerialMasterIP : SerialMaster
	{
		/// <summary>
		/// The base constructor has already run Init, including this class's 10000 ms timeout, on a
		/// plain SerialPort. That port is replaced here, and Open applies the settings to the new
		/// port through InitPort.
		/// </summary>
		public SerialMasterIP()
		{
			this.port = new SerialPortIP();
		}

		protected override void Init()
		{
			base.Init();
			this.TimeoutMS = 10000;
		}

		public string IPAddress
		{
			// Casts the current port, so after Port is set to another kind of port these accessors
			// throw InvalidCastException.
			get { return ( ( SerialPortIP ) this.port ).IPAddress; }
			set { ( ( SerialPortIP ) this.port ).IPAddress = value; }
		}

		public int IPPort
		{
			get { return ( ( SerialPortIP ) this.port ).IPPort; }
			set { ( ( SerialPortIP ) this.port ).IPPort = value; }
		}
	} // SerialMasterIP

	#endregion Device class
} // Garvevex.Modbus
