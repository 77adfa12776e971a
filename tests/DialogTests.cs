/*
 * Drives the two master settings dialogs modally and checks their result and properties. Each test
 * fills a dialog with known values and acts on it from its Shown event as a user would. OK is
 * expected only when a value changed, and a cancel is expected to restore every value.
 */
using System;
using System.Windows.Forms;
using Garvevex.Modbus;
using Xunit;

public class DialogTests
{
  // Shows the dialog modally and, once it is up, lets the test act on it as a user would.
  static DialogResult Show(Form dialog, Action act)
  {
    // ShowDialog blocks until the dialog closes, so the action is attached to Shown first. It then
    // runs with the dialog up and must close it, or the test never returns.
    dialog.Shown += delegate { act(); };
    return dialog.ShowDialog();
  }

  static SerialMasterDlg SerialDialog()
  {
    SerialMasterDlg dialog = new SerialMasterDlg();
    dialog.DeviceID = 7;
    dialog.Protocol = EProtocols.ASCII;
    dialog.SlaveTimeout = 1500;
    dialog.RTSPreTxDelay = 3;
    dialog.RTSPostTxDelay = 4;
    dialog.WaitDSR = true;
    return dialog;
  }

  [Fact]
  public void SerialDialogOkOnlyWhenChanged()
  {
    SerialMasterDlg dialog = SerialDialog();
    // OK with nothing changed still returns Cancel, and every value stays as set.
    Assert.Equal(DialogResult.Cancel, Show(dialog, delegate { dialog.AcceptButton.PerformClick(); }));
    Assert.Equal(7, dialog.DeviceID);
    Assert.Equal(EProtocols.ASCII, dialog.Protocol);
    Assert.Equal(1500, dialog.SlaveTimeout);
    Assert.Equal(3, dialog.RTSPreTxDelay);
    Assert.Equal(4, dialog.RTSPostTxDelay);
    Assert.True(dialog.WaitDSR);
    Assert.False(dialog.WaitCTS);

    dialog = SerialDialog();
    Assert.Equal(DialogResult.OK, Show(dialog, delegate
    {
      dialog.WaitCTS = true;
      dialog.AcceptButton.PerformClick();
    }));
    Assert.True(dialog.WaitCTS);
  }

  [Fact]
  public void SerialDialogCancelRestores()
  {
    SerialMasterDlg dialog = SerialDialog();
    // Starts at -1, so that a 0 can only come from reading DeviceID while the field was empty.
    int clearedDeviceID = -1;
    Assert.Equal(DialogResult.Cancel, Show(dialog, delegate
    {
      // The text box is looked up by name among the form's controls; an empty field reads as
      // device 0.
      dialog.Controls["textDeviceID"].Text = "";
      clearedDeviceID = dialog.DeviceID;
      dialog.Protocol = EProtocols.RTU;
      dialog.RTSPostTxDelay = 40;
      dialog.WaitDSR = false;
      dialog.CancelButton.PerformClick();
    }));
    Assert.Equal(0, clearedDeviceID);
    Assert.Equal(7, dialog.DeviceID);
    Assert.Equal(EProtocols.ASCII, dialog.Protocol);
    Assert.Equal(4, dialog.RTSPostTxDelay);
    Assert.True(dialog.WaitDSR);
  }

  static SerialMasterVComDlg VComDialog()
  {
    SerialMasterVComDlg dialog = new SerialMasterVComDlg();
    dialog.DeviceID = 7;
    dialog.Protocol = EProtocols.ASCII;
    dialog.SlaveTimeout = 1500;
    return dialog;
  }

  [Fact]
  public void VComDialogOkOnlyWhenChanged()
  {
    SerialMasterVComDlg dialog = VComDialog();
    Assert.Equal(DialogResult.Cancel, Show(dialog, delegate { dialog.AcceptButton.PerformClick(); }));
    Assert.Equal(7, dialog.DeviceID);
    Assert.Equal(EProtocols.ASCII, dialog.Protocol);
    Assert.Equal(1500, dialog.SlaveTimeout);

    // A cleared Device ID field is a change, to device 0.
    dialog = VComDialog();
    Assert.Equal(DialogResult.OK, Show(dialog, delegate
    {
      // The field is cleared through its text box, the way a user would, rather than through the
      // DeviceID property.
      dialog.Controls["textDeviceID"].Text = "";
      dialog.AcceptButton.PerformClick();
    }));
    Assert.Equal(0, dialog.DeviceID);
  }

  [Fact]
  public void VComDialogCancelRestores()
  {
    SerialMasterVComDlg dialog = VComDialog();
    Assert.Equal(DialogResult.Cancel, Show(dialog, delegate
    {
      dialog.DeviceID = 9;
      dialog.SlaveTimeout = 20;
      dialog.CancelButton.PerformClick();
    }));
    // Changes made through the properties while the dialog was up are undone by the cancel.
    Assert.Equal(7, dialog.DeviceID);
    Assert.Equal(1500, dialog.SlaveTimeout);
  }
}
