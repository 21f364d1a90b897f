/*
 * Drives the Chooser dialog through Dialogs.Show, whose steps run on the dialog's thread while any
 * message box is closed and its caption collected in m_Messages. Controls are found by name, and
 * Rows renders each list row as path, model, serial and controller so whole lists compare at once.
 * xUnit builds a new instance for each test, so every test gets a fresh Chooser allowing all
 * controllers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Fenlerio.Instrument.IO;
using Xunit;

/// <summary>The instrument chooser dialog, on the stand-in instruments that tests/run starts.</summary>
public class InstrumentChooserTests
{
	/// <summary>
	/// Evaluated for each test instance, so every test fails outside the network namespace.
	/// </summary>
	private readonly string[] m_Addresses = StandIns.NetworkInstruments();
	private readonly Chooser m_Chooser = new Chooser { AllowedControllers = Chooser.CtrlEnum.CtrlAll };
	private readonly List<string> m_Messages = new List<string>();

	private ListView List
	{
		get { return Dialogs.Find<ListView>(m_Chooser, "DevLst"); }
	}

	private string[] Rows()
	{
		return List.Items.Cast<ListViewItem>().Select(i => string.Format("{0} {1} {2} {3}", i.Tag, i.Text, i.SubItems[1].Text, i.SubItems[2].Text)).ToArray();
	}

	private void Click(string button)
	{
		Dialogs.Find<Button>(m_Chooser, button).PerformClick();
	}

	[Fact]
	public void TheListComesFromTheCheckedControllersAndOpenGivesTheRow()
	{
		// Captured in the first step, before the network box is checked, so it holds only the USB
		// rows.
		string[] usbRows = null;
		DialogResult result = Dialogs.Show(m_Chooser, m_Messages,
			() =>
			{
				usbRows = Rows();
				Dialogs.Find<CheckBox>(m_Chooser, "NetChk").Checked = true;
				Click("RefreshBtn");
			},
			() =>
			{
				// Network rows sort last; the USB rows come first unchanged, so refreshing with
				// both boxes checked adds the network rows to them.
				Assert.Equal(usbRows.Concat(new[] { "NET:" + m_Addresses[0] + " QCL1500 QA150042 Network", "NET:" + m_Addresses[1] + " QCL2000 QB200007 Network" }),
					Rows().OrderBy(r => r.StartsWith("NET") ? 1 : 0).ThenBy(r => r));
				// The same model is listed over USB and over the network, so the Tag prefix picks
				// the network row.
				List.Items.Cast<ListViewItem>().Single(i => i.Text == "QCL2000" && i.Tag.ToString().StartsWith("NET")).Selected = true;
				Click("OpenBtn");
			});

		Assert.Equal(new[] { "USB:001.001 QCL1500 QA150042 USB", "USB:001.002 QCL2000 QB200007 USB" }, usbRows);
		Assert.Equal(DialogResult.OK, result);
		Assert.Equal("NET:" + m_Addresses[1], m_Chooser.ResourcePath);
		Assert.Equal(Chooser.CtrlEnum.CtrlNetwork, m_Chooser.SelectedController);
	}

	[Fact]
	public void DoubleClickOnARowOpensIt()
	{
		DialogResult result = Dialogs.Show(m_Chooser, m_Messages,
			() =>
			{
				// Only USB rows are listed at first, so index 1 is the second USB instrument.
				List.Items[1].Selected = true;
				Dialogs.Raise(List, "OnDoubleClick", System.EventArgs.Empty);
			});

		Assert.Equal(DialogResult.OK, result);
		Assert.Equal("USB:001.002", m_Chooser.ResourcePath);
		Assert.Equal(Chooser.CtrlEnum.CtrlUSB, m_Chooser.SelectedController);
	}

	[Fact]
	public void AddHostAddsAnInstrumentOrSaysWhyNot()
	{
		TextBox host = Dialogs.Find<TextBox>(m_Chooser, "HostTxt");
		DialogResult result = Dialogs.Show(m_Chooser, m_Messages,
			() =>
			{
				Dialogs.Find<CheckBox>(m_Chooser, "NetChk").Checked = true;
				// Each input gives one outcome: blank, an IPv6 address, a name that does not
				// resolve, loopback where no instrument answers, and a real instrument's address,
				// which adds a row.
				foreach (string text in new[] { " ", "::1", "no-such-host.invalid", "127.0.0.1", m_Addresses[0] })
				{
					host.Text = text;
					Click("AddBtn");
				}
			},
			() => Click("CancelBtn"));

		// Four captions for the first four inputs; the last input adds its row without a message.
		Assert.Equal(new[] { "Address Not Specified", "Address Not Supported", "Address Not Found", "Unable To Connect" }, m_Messages);
		Assert.Equal("NET:" + m_Addresses[0] + " QCL1500 QA150042 Network", Rows().Last());
		// Two USB rows plus the one the host added.
		Assert.Equal(3, Rows().Length);
		Assert.Equal(DialogResult.Cancel, result);
	}

	[Fact]
	public void OpenWithNothingSelectedSaysSo()
	{
		DialogResult result = Dialogs.Show(m_Chooser, m_Messages, () => Click("OpenBtn"), () => Click("CancelBtn"));

		Assert.Equal(new[] { "No Selection" }, m_Messages);
		Assert.Equal(DialogResult.Cancel, result);
		Assert.Equal(Chooser.CtrlEnum.CtrlNone, m_Chooser.SelectedController);
	}

	[Fact]
	public void AllowedControllersEnableOnlyTheirBoxes()
	{
		CheckBox usb = Dialogs.Find<CheckBox>(m_Chooser, "UsbChk");
		CheckBox net = Dialogs.Find<CheckBox>(m_Chooser, "NetChk");
		Assert.Equal(new[] { true, true, true, false }, new[] { usb.Enabled, usb.Checked, net.Enabled, net.Checked });

		net.Checked = true;
		m_Chooser.AllowedControllers = Chooser.CtrlEnum.CtrlUSB;
		// Restricting to USB disables and unchecks the network box and disables AddBtn along with
		// it.
		Assert.Equal(new[] { true, true, false, false, false }, new[] { usb.Enabled, usb.Checked, net.Enabled, net.Checked, Dialogs.Find<Button>(m_Chooser, "AddBtn").Enabled });

		m_Chooser.AllowedControllers = Chooser.CtrlEnum.CtrlNetwork;
		Assert.Equal(new[] { false, false, true }, new[] { usb.Enabled, usb.Checked, net.Enabled });
	}
}
