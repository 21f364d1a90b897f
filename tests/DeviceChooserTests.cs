/*
 * Each test hands Dialogs.Show the chooser and a series of steps that inspect or act on the
 * dialog's controls, which are found by name. It then checks the returned DialogResult and the
 * chooser's IsDeviceSelected and DevicePath. The tree has one root whose class folders hold device
 * nodes named by their device path. The last test points LORDERELUSB_DEVICES at a missing file,
 * then at an empty file, and restores it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Fenlerio.IO;
using Xunit;

/// <summary>The device chooser dialog on the driver stand-in's devices.</summary>
public class DeviceChooserTests
{
	/// <summary>
	/// xUnit builds a new class instance for each test, so every test starts with a fresh chooser
	/// that has no filter and no selection.
	/// </summary>
	private readonly Chooser m_Chooser = new Chooser();
	private readonly List<string> m_Messages = new List<string>();

	private TreeView Tree
	{
		get { return Dialogs.Find<TreeView>(m_Chooser, "deviceTree"); }
	}

	private Button OpenButton
	{
		get { return Dialogs.Find<Button>(m_Chooser, "btnOpen"); }
	}

	private TreeNode Device(string path)
	{
		// Nodes.Find with searchAllChildren set to true matches node Name at any depth. Single
		// fails the test if the path is absent or appears more than once.
		return Tree.Nodes.Find(path, true).Single();
	}

	/// <summary>Selects the node, then double-clicks it as the toolkit reports a double-click.</summary>
	private void DoubleClick(TreeNode node)
	{
		Tree.SelectedNode = node;
		// This sets the left button and a click count of 2. It goes through the protected
		// OnNodeMouseDoubleClick because TreeView has no public way to fire that event.
		Dialogs.Raise(Tree, "OnNodeMouseDoubleClick", new TreeNodeMouseClickEventArgs(node, MouseButtons.Left, 2, 0, 0));
	}

	private string[] Details()
	{
		// Each row becomes "group/label: value", for example "Channel 1/Channel Description: TEC
		// 1".
		return Dialogs.Find<ListView>(m_Chooser, "deviceDetails").Items.Cast<ListViewItem>()
			.Select(i => string.Format("{0}/{1}: {2}", i.Group.Header, i.Text, i.SubItems[1].Text)).ToArray();
	}

	[Fact]
	public void DevicesShowByClassWithTheirDetailsAndOpenGivesThePath()
	{
		string[] folders = null;
		DialogResult result = Dialogs.Show(m_Chooser, m_Messages,
			() =>
			{
				TreeNode root = Tree.Nodes.Cast<TreeNode>().Single();
				Assert.Equal("My Computer", root.Text);
				folders = root.Nodes.Cast<TreeNode>().Select(f => f.Text + ": " + string.Join(",",
					f.Nodes.Cast<TreeNode>().Select(d => d.Text))).ToArray();
				Assert.False(OpenButton.Enabled);
			},
			() =>
			{
				Tree.SelectedNode = Device(DeviceTests.TcePath);
				Assert.Equal(new[] {
					"Device Details/Model Number: TCE-2105", "Device Details/Serial Number: TC21050007",
					"Device Details/Firmware Version: 1.12", "Device Details/Description: TEC eval board",
					"Device Details/Number of Channels: 2", "Channel 1/Channel Description: TEC 1",
					"Channel 2/Channel Description: (None Assigned)" }, Details());
				Assert.True(OpenButton.Enabled);
				// Moving the selection from the device to its class folder clears the details and
				// disables Open.
				Tree.SelectedNode = Device(DeviceTests.TcePath).Parent;
				Assert.Empty(Details());
				Assert.False(OpenButton.Enabled);
			},
			() =>
			{
				Tree.SelectedNode = Device(DeviceTests.TciPath);
				// Refresh drops the selection: the three class folders remain, but the details are
				// empty and Open is disabled until a device is chosen again.
				Dialogs.Find<Button>(m_Chooser, "btnRefresh").PerformClick();
				Assert.Equal(3, Tree.Nodes[0].Nodes.Count);
				Assert.Empty(Details());
				Assert.False(OpenButton.Enabled);
			},
			() =>
			{
				Tree.SelectedNode = Device(DeviceTests.TciPath);
				// Open with the TCI device selected closes the dialog with OK and records that
				// device's path.
				OpenButton.PerformClick();
			});

		Assert.Equal(new[] {
			"Laser Diode Driver Modules: LDM-1001", "Temperature Controller Eval Boards: TCE-2105",
			"Temperature Controller Instruments: TCI-3101" }, folders);
		Assert.Equal(DialogResult.OK, result);
		Assert.True(m_Chooser.IsDeviceSelected);
		Assert.Equal(DeviceTests.TciPath, m_Chooser.DevicePath);
	}

	[Fact]
	public void DoubleClickOpensADeviceButNotAFolder()
	{
		DialogResult result = Dialogs.Show(m_Chooser, m_Messages,
			() =>
			{
				// Double-clicking a folder selects nothing and keeps the dialog up; only the
				// device double-click in the next step closes it.
				DoubleClick(Device(DeviceTests.LdmPath).Parent);
				Assert.False(m_Chooser.IsDeviceSelected);
			},
			() => DoubleClick(Device(DeviceTests.LdmPath)));

		Assert.Equal(DialogResult.OK, result);
		Assert.True(m_Chooser.IsDeviceSelected);
		Assert.Equal(DeviceTests.LdmPath, m_Chooser.DevicePath);
	}

	[Fact]
	public void CancelLeavesNoDeviceSelected()
	{
		DialogResult result = Dialogs.Show(m_Chooser, m_Messages,
			() => Dialogs.Find<Button>(m_Chooser, "btnCancel").PerformClick());

		Assert.Equal(DialogResult.Cancel, result);
		Assert.False(m_Chooser.IsDeviceSelected);
	}

	[Fact]
	public void AFilterSetBeforeShowingShapesTheTree()
	{
		// The device-class filter with 0x3100 is set before Show, and only the TCI device is left
		// in the tree.
		m_Chooser.Filter = new List<EnumFilter> { DeviceTests.Filter(EnumFilter.FilterActionEnum.IncludeDevs,
			EnumFilter.FilterTargetEnum.FilterByDeviceClass, 0x3100) };
		string[] devices = null;
		Dialogs.Show(m_Chooser, m_Messages,
			() => devices = Tree.Nodes[0].Nodes.Cast<TreeNode>().SelectMany(f => f.Nodes.Cast<TreeNode>()).Select(d => d.Name).ToArray());

		Assert.Equal(new[] { DeviceTests.TciPath }, devices);
	}

	[Fact]
	public void WithoutDevicesNothingCanBeOpened()
	{
		string devices = Environment.GetEnvironmentVariable("LORDERELUSB_DEVICES");
		string empty = System.IO.Path.GetTempFileName();
		Environment.SetEnvironmentVariable("LORDERELUSB_DEVICES", empty + ".missing");
		try
		{
			DialogResult result = Dialogs.Show(m_Chooser, m_Messages,
				() =>
				{
					Assert.Empty(Tree.Nodes);
					Assert.False(OpenButton.Enabled);
					// With the missing file the tree is empty. After a refresh on the empty file,
					// only the root node appears, and double-clicking it selects nothing.
					Environment.SetEnvironmentVariable("LORDERELUSB_DEVICES", empty);
					Dialogs.Find<Button>(m_Chooser, "btnRefresh").PerformClick();
					DoubleClick(Tree.Nodes.Cast<TreeNode>().Single());
					Assert.False(OpenButton.Enabled);
					Assert.False(m_Chooser.IsDeviceSelected);
				},
				() => Dialogs.Find<Button>(m_Chooser, "btnCancel").PerformClick());

			Assert.Equal(DialogResult.Cancel, result);
		}
		finally
		{
			// This runs even when an assertion fails, so later tests see the variable's original
			// value.
			Environment.SetEnvironmentVariable("LORDERELUSB_DEVICES", devices);
			System.IO.File.Delete(empty);
		}
	}
}
