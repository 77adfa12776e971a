/*
 * Edits a serial master's device ID, protocol and slave timeout. The properties read and write the
 * form's controls directly. OnFormLoad copies the shown values into fields, OnCancel puts those
 * copies back, and OnOk returns OK only if at least one value differs from its copy.
 */
using System;
using System.Windows.Forms;

namespace Garvevex.Modbus
{
  /// <summary>
  /// Dialog box to configure Modbus Serial Master.
  /// </summary>
  public partial class SerialMasterVComDlg : Form
  {
    /// <summary>
    /// Values as they were when the form loaded, used to restore on cancel and to detect changes on
    /// OK.
    /// </summary>
    protected int deviceID;
    protected EProtocols protocol;
    protected int timeout;

    /// <summary>
    /// Target device ID.
    /// </summary>
    public int DeviceID
    {
      get
      {
        int value = 0;

        // Text that does not parse yields 0, so "abc" reads as device 0.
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
      // The index selects from the enum names bound in the constructor.
      get { return (EProtocols)cbProtocol.SelectedIndex; }

      set { cbProtocol.SelectedIndex = (int)value; }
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
    public SerialMasterVComDlg()
    {
      InitializeComponent();
      // This must follow InitializeComponent, which creates cbProtocol.
      cbProtocol.DataSource = Enum.GetNames(typeof(EProtocols));
    }

    private void OnFormLoad(object sender, EventArgs e)
    {
      deviceID = DeviceID;
      protocol = Protocol;
      timeout = SlaveTimeout;
    }

    private void OnCancel(object sender, EventArgs e)
    {
      DeviceID = deviceID;
      Protocol = protocol;
      SlaveTimeout = timeout;
    }

    private void OnOk(object sender, EventArgs e)
    {
      if (DeviceID != deviceID ||
        Protocol != protocol ||
        SlaveTimeout != timeout)
      {
        DialogResult = DialogResult.OK;
      }
      else
      {
        // If nothing changed, pressing OK still closes the dialog with Cancel.
        DialogResult = DialogResult.Cancel;
      }  
    }    
  }
}
