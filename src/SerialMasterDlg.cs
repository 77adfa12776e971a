using System;
using System.Windows.Forms;

namespace Garvevex.Modbus
{
  /// <summary>
  /// Dialog box to configure Modbus Serial Master.
  /// </summary>
  public partial class SerialMasterDlg : Form
  {
    protected int deviceID;
    protected EProtocols protocol;
    protected int timeout;
    protected int rtsPreTxDelay;
    protected int rtsPostTxDelay;
    protected bool waitDSR;
    protected bool waitCTS;


    /// <summary>
    /// Target device ID.
    /// </summary>
    public int DeviceID
    {
      get
      {
        int value = 0;

        // TryParse yields 0 when the text is empty or not a whole number, so a blank or mistyped
        // field reads as 0 rather than throwing.
        int.TryParse(textDeviceID.Text, out value);
        return value;
      }

      set { textDeviceID.Text = value.ToString(); }
    }

    /// <summary>
    /// Which protocol to use.
    /// </summary>
    public EProtocols Protocol
    {
      // The combo index is cast straight to EProtocols, so the list order must match the enum
      // values counting up from 0.
      get { return (EProtocols)cbProtocol.SelectedIndex; }

      set { cbProtocol.SelectedIndex = (int)value; }
    }

    /// <summary>
    /// The number of milliseconds to wait after raising RTS before sending a packet
    /// </summary>
    public int RTSPreTxDelay
    {
      get
      {
        int value = 0;

        int.TryParse(textRTSPreTxDelay.Text, out value);
        return value;
      }

      set { textRTSPreTxDelay.Text = value.ToString(); }
    }

    /// <summary>
    /// The number of milliseconds to wait after sending a packet, before lowering RTS.
    /// </summary>
    public int RTSPostTxDelay
    {
      get
      {
        int value = 0;

        int.TryParse(textRTSPostTxDelay.Text, out value);
        return value;
      }

      set { textRTSPostTxDelay.Text = value.ToString();}
    }

    /// <summary>
    /// True will cause modbus master to wait for assertion of DSR before sending packet.
    /// </summary>
    public bool WaitDSR
    {
      get { return checkWaitDSR.Checked; }

      set { checkWaitDSR.Checked = value; }
    }

    /// <summary>
    /// True causes master to wait for CTS before sending packet.
    /// </summary>
    public bool WaitCTS
    {
      get { return checkWaitCTS.Checked; }

      set { checkWaitCTS.Checked = value; }
    }

    /// <summary>
    /// Timeout, in ms.
    /// </summary>
    public int SlaveTimeout
    {
      get
      {
        int value = 0;

        int.TryParse(textSlaveTimeout.Text, out value);
        return value;
      }

      set { textSlaveTimeout.Text = value.ToString(); }
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    public SerialMasterDlg()
    {
      InitializeComponent();
      // Items come from Enum.GetNames, which lists names in order of their values; the Protocol
      // getter and setter depend on that order.
      cbProtocol.DataSource = Enum.GetNames(typeof(EProtocols));
    }

    private void OnFormLoad(object sender, EventArgs e)
    {
      // The values shown at load are saved so Cancel can restore them and Ok can tell whether
      // anything changed.
      deviceID = DeviceID;
      protocol = Protocol;
      timeout = SlaveTimeout;
      rtsPreTxDelay = RTSPreTxDelay;
      rtsPostTxDelay = RTSPostTxDelay;
      waitDSR = WaitDSR;
      waitCTS = WaitCTS;
    }

    private void OnCancel(object sender, EventArgs e)
    {
      // The controls are restored to their load-time values, so a caller reading the properties
      // after Cancel gets what it set before showing the dialog.
      DeviceID=deviceID;
      Protocol=protocol;
      SlaveTimeout=timeout;
      RTSPreTxDelay = rtsPreTxDelay;
      RTSPostTxDelay=rtsPostTxDelay;
      WaitDSR = waitDSR;
      WaitCTS = waitCTS;
    }

    private void OnOk(object sender, EventArgs e)
    {
      // Ok closes as Cancel when nothing changed, so callers only apply settings after a real
      // edit.
      if (DeviceID != deviceID ||
        Protocol != protocol ||
        SlaveTimeout != timeout ||
        RTSPreTxDelay != rtsPreTxDelay ||
        RTSPostTxDelay != rtsPostTxDelay ||
        WaitDSR != waitDSR ||
        WaitCTS != waitCTS)
      {
        DialogResult = DialogResult.OK;
      }
      else
      {
        DialogResult = DialogResult.Cancel;
      }
    }
  }
}
