/*
 * Shows a modal list of instruments found by the network and USB controllers, and returns the path
 * of the one the user picks. The list is rebuilt on Load and on Refresh from each checked
 * controller, and each row keeps its device path in Tag. A typed host is resolved to an IPv4
 * address and opened once as a test before it is added as a row. Open or a double-click copies the
 * selected row's Tag into ResourcePath and closes with OK, while Cancel closes with Cancel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;


namespace Fenlerio.Instrument.IO
{
	public class Chooser : Form
	{
		#region Type Members

		/// <summary>
		/// Values combine bitwise, so CtrlAll is CtrlUSB | CtrlNetwork (0x01 | 0x02 = 0x03).
		/// </summary>
		[FlagsAttribute]
		public enum CtrlEnum : uint
		{
			CtrlNone = 0x00,
			CtrlUSB = 0x01,
			CtrlNetwork = 0x02,
			CtrlAll = 0x03
		}
		#endregion

		#region Member Variables

		/// <summary>
		/// Only UIUpdateChecks reads this, and it runs only when AllowedControllers is set, so if
		/// the property is never set the check boxes keep their designer state.
		/// </summary>
		private CtrlEnum m_Allowed;
		/// <summary>
		/// Null until UISelectAndClose copies a row's Tag into it.
		/// </summary>
		private string m_Path;

		private IContainer components = null;
		private GroupBox groupBox1;
		private Button RefreshBtn;
		private Button OpenBtn;
		private Button CancelBtn;
		private CheckBox UsbChk;
		private CheckBox NetChk;
		private Button AddBtn;
		private TextBox HostTxt;
		private ListView DevLst;
		private ColumnHeader ModelCol;
		private ColumnHeader SerialCol;
		private ColumnHeader InterfaceCol;
		#endregion

		#region Construction

		public Chooser( )
		{
			this.InitializeComponent( );
		}
		#endregion

		#region Public Properties

		/// <summary>
		/// Setting this reapplies the check boxes at once, so set it before showing the dialog for
		/// it to shape the list that Load builds.
		/// </summary>
		public CtrlEnum AllowedControllers {
			get { return ( m_Allowed ); }
			set 
			{ 
				m_Allowed = value;
				this.UIUpdateChecks( );
			}
		}

		public CtrlEnum SelectedController {
			get 
			{
				// m_Path stays null when the dialog closed without a selection.
				if ( this.m_Path == null )
				{
					return ( CtrlEnum.CtrlNone );
				}
				else if ( this.m_Path.StartsWith( "NET" ) )
				{
					return ( CtrlEnum.CtrlNetwork );
				}
				else if ( this.m_Path.StartsWith( "USB" ) )
				{
					return ( CtrlEnum.CtrlUSB );
				}
				else
				{
					return ( CtrlEnum.CtrlNone );
				}
			}
		}

		public string ResourcePath {
			get { return ( m_Path ); }
			protected set { m_Path = value; }
		}
		#endregion

		#region Update And Validation

		/// <summary>
		/// When allowed, the network box is only enabled but the USB box is also checked, so USB is
		/// searched by default. For CtrlUSB (0x01), 0x01 &amp; 0x02 is 0, so the network box and
		/// host entry are disabled while USB is enabled and checked.
		/// </summary>
		public void UIUpdateChecks( )
		{
			if ( CtrlEnum.CtrlNetwork == ( CtrlEnum.CtrlNetwork & this.AllowedControllers ) )
			{
				this.NetChk.Enabled = true;
			}
			else
			{
				this.NetChk.Checked = false;
				this.NetChk.Enabled = false;
			}

			bool bEnableAdd = ( this.NetChk.Checked && this.NetChk.Enabled );

			this.HostTxt.Enabled = bEnableAdd;
			this.AddBtn.Enabled = bEnableAdd;

			if ( CtrlEnum.CtrlUSB == ( CtrlEnum.CtrlUSB & this.AllowedControllers ) )
			{
				this.UsbChk.Enabled = true;
				this.UsbChk.Checked = true;
			}
			else
			{
				this.UsbChk.Enabled = false;
				this.UsbChk.Checked = false;
			}
		}

		private void UIRefresh( )
		{
			List<IInstrInfo> info = new List<IInstrInfo>( );

			// The form is disabled and messages are pumped so the wait cursor shows before
			// enumeration blocks the UI thread.
			this.UseWaitCursor = true;
			this.Enabled = false;
			Application.DoEvents( );

			if ( this.NetChk.Checked )
			{
				NetController ctrl;

				// An exception from either controller leaves its devices out, and the other
				// controller still runs.
				try
				{
					ctrl = new NetController( );
					info.AddRange( ctrl.Enumerate( ) );
				}
				catch 
				{ 
				}
			}

			if ( this.UsbChk.Checked )
			{
				USBController ctrl;

				try
				{
					ctrl = new USBController( );
					info.AddRange( ctrl.Enumerate( ) );
				}
				catch 
				{ 
				}
			}

			this.UseWaitCursor = false;
			this.Enabled = true;

			// The list is cleared only after both searches, and hosts added by hand are dropped on
			// every refresh.
			this.DevLst.Items.Clear( );

			foreach ( IInstrInfo item in info )
			{
				ListViewItem lvi = this.DevLst.Items.Add( item.Model );

				// UISelectAndClose reads this Tag back as ResourcePath.
				lvi.Tag = item.Path;
				lvi.SubItems.Add( item.Serial );
				lvi.SubItems.Add( item.ControllerName );
			}
		}

		private void UIAddHost( )
		{
			IPAddress address = null;
			bool bParsed = false;

			if ( string.IsNullOrWhiteSpace( this.HostTxt.Text ) )
			{
				MessageBox.Show ( this, 
				"Please specify an IPv4 address or host name.", 
				"Address Not Specified", 
				MessageBoxButtons.OK, 
				MessageBoxIcon.Error );

				this.HostTxt.SelectAll( );
				this.HostTxt.Focus( );
				return;
			}

			// If we can't parse it into an address, see if it can be resolved into
			// a host name instead.
			if ( IPAddress.TryParse( this.HostTxt.Text, out address ) )
			{
				// A literal that parses but is not IPv4, such as an IPv6 address, is rejected.
				if ( address.AddressFamily == AddressFamily.InterNetwork )
				{
					bParsed = true;
				}
				else
				{
					MessageBox.Show( this, "Only IPv4 addresses are currently supported.  Please be sure to specify either a DNS host name or IPv4 address.", 
						"Address Not Supported", 
						MessageBoxButtons.OK, 
						MessageBoxIcon.Error );
				}
			}
			else
			{
				bool bResolved = false;

				try
				{
					IPAddress[] hostLst = Dns.GetHostAddresses( this.HostTxt.Text );

					// The last IPv4 record wins, so for a name with two IPv4 records the later one
					// is used.
					foreach ( IPAddress host_addr in hostLst )
					{
						if ( host_addr.AddressFamily == AddressFamily.InterNetwork )
						{
							bResolved = true;
							address = host_addr;
						}
					}
				}
				catch
				{
				}

				if ( !bResolved )
				{
					string smsg = string.Format( "No IPv4 address record was found for the host name '{0}'.  Please specify a different host name or address.", this.HostTxt.Text );

					MessageBox.Show( this, smsg, 
						"Address Not Found", 
						MessageBoxButtons.OK, 
						MessageBoxIcon.Error );
				}

				bParsed = bResolved;
			}

			if ( !bParsed )
			{
				this.HostTxt.SelectAll( );
				this.HostTxt.Focus( );

				return;
			}

			Instrument test = new Instrument( );
			string spath = string.Format( "NET:{0}", address.ToString( ) );

			try
			{
				if( test.Open<NetController>( spath ) )
				{
					ListViewItem lvi = this.DevLst.Items.Add( test.Model );

					lvi.Tag = test.Path;
					lvi.SubItems.Add( test.Serial );
					lvi.SubItems.Add( test.ControllerName );

					test.Close( );
				}
				else
				{
					// Routes a false return into the same catch as exceptions, so both show one
					// message.
					throw new Exception( );
				}
			}
			catch
			{
				string smsg = "Unable to open the specified instrument.  Please click the refresh button or enter a different network address.";

				MessageBox.Show( this, smsg, 
				"Unable To Connect", 
				MessageBoxButtons.OK, 
				MessageBoxIcon.Error );
			}
		}

		private void UISelectAndClose( )
		{
			if ( this.DevLst.SelectedItems.Count > 0 )
			{
				// The Tag is always the string path set by UIRefresh or UIAddHost.
				this.ResourcePath = ( string )DevLst.SelectedItems[0].Tag;
				this.DialogResult = System.Windows.Forms.DialogResult.OK;
				this.Close( );
			}
		}

		private void UICancelAndClose( )
		{
			this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.Close( );
		}
		#endregion

		#region Event Handling


		private void HostTxt_Enter( object sender, EventArgs e )
		{
			// While the host box has focus, Enter presses Add Host instead of Open, and Leave
			// restores Open.
			this.AcceptButton = this.AddBtn;
		}

		private void HostTxt_Leave( object sender, EventArgs e )
		{
			this.AcceptButton = this.OpenBtn;
		}

		private void RefreshBtn_Click( object sender, EventArgs e )
		{
			this.UIRefresh( );
		}

		private void AddBtn_Click( object sender, EventArgs e )
		{
			this.UIAddHost( );
		}

		/// <summary>
		/// The list is filled before the dialog is first shown, and focus goes to it so the arrow
		/// keys select at once.
		/// </summary>
		private void Chooser_Load( object sender, EventArgs e )
		{
			this.UIRefresh( );
			this.DevLst.Focus( );
		}

		private void OpenBtn_Click( object sender, EventArgs e )
		{
			if ( this.DevLst.SelectedItems.Count > 0 )
			{
				this.UISelectAndClose( );
			}
			else
			{
				MessageBox.Show( 
					this, 
					"Please select a device from the list.", 
					"No Selection", 
					MessageBoxButtons.OK, 
					MessageBoxIcon.Error );
			}
		}

		private void CancelBtn_Click( object sender, EventArgs e )
		{
			this.UICancelAndClose( );
		}

		private void DevLst_DoubleClick( object sender, EventArgs e )
		{
			if ( this.DevLst.SelectedItems.Count > 0 )
			{
				this.UISelectAndClose( );
			}
		}

		/// <summary>
		/// This also runs when UIUpdateChecks unchecks the box, which disables the host entry.
		/// </summary>
		private void NetChk_CheckedChanged( object sender, EventArgs e )
		{
			this.HostTxt.Enabled = NetChk.Checked;
			this.AddBtn.Enabled = NetChk.Checked;
		}
		#endregion

		#region Designer

		protected override void Dispose( bool disposing )
		{
			if ( disposing && ( components != null ) )
			{
				components.Dispose( );
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// CancelButton makes Escape close with Cancel, and AcceptButton starts as Open.
		/// </summary>
		private void InitializeComponent( )
		{
			this.groupBox1 = new GroupBox( );
			this.DevLst = new ListView( );
			this.ModelCol = new ColumnHeader( );
			this.SerialCol = new ColumnHeader( );
			this.InterfaceCol = new ColumnHeader( );
			this.AddBtn = new Button( );
			this.HostTxt = new TextBox( );
			this.UsbChk = new CheckBox( );
			this.NetChk = new CheckBox( );
			this.RefreshBtn = new Button( );
			this.OpenBtn = new Button( );
			this.CancelBtn = new Button( );
			this.groupBox1.SuspendLayout( );
			this.SuspendLayout( );

			this.groupBox1.Controls.Add( this.DevLst );
			this.groupBox1.Controls.Add( this.AddBtn );
			this.groupBox1.Controls.Add( this.HostTxt );
			this.groupBox1.Controls.Add( this.UsbChk );
			this.groupBox1.Controls.Add( this.NetChk );
			this.groupBox1.Location = new Point( 9, 10 );
			this.groupBox1.Margin = new Padding( 2, 2, 2, 2 );
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Padding = new Padding( 2, 2, 2, 2 );
			this.groupBox1.Size = new Size( 427, 227 );
			this.groupBox1.TabIndex = 0;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Instruments Found";

			this.DevLst.Columns.AddRange( new ColumnHeader[] {
				this.ModelCol,
				this.SerialCol,
				this.InterfaceCol } );
			this.DevLst.FullRowSelect = true;
			this.DevLst.HideSelection = false;
			this.DevLst.Location = new Point( 4, 67 );
			this.DevLst.Margin = new Padding( 2, 2, 2, 2 );
			this.DevLst.MultiSelect = false;
			this.DevLst.Name = "DevLst";
			this.DevLst.Size = new Size( 419, 156 );
			this.DevLst.TabIndex = 0;
			this.DevLst.UseCompatibleStateImageBehavior = false;
			this.DevLst.View = View.Details;
			this.DevLst.DoubleClick += new EventHandler( this.DevLst_DoubleClick );

			this.ModelCol.Text = "Model";
			this.ModelCol.Width = 100;

			this.SerialCol.Text = "Serial Number";
			this.SerialCol.Width = 125;

			this.InterfaceCol.Text = "Interface";
			this.InterfaceCol.Width = 150;

			this.AddBtn.Location = new Point( 358, 17 );
			this.AddBtn.Margin = new Padding( 2, 2, 2, 2 );
			this.AddBtn.Name = "AddBtn";
			this.AddBtn.Size = new Size( 64, 24 );
			this.AddBtn.TabIndex = 3;
			this.AddBtn.Text = "Add Host";
			this.AddBtn.UseVisualStyleBackColor = true;
			this.AddBtn.Click += new EventHandler( this.AddBtn_Click );

			this.HostTxt.Location = new Point( 167, 20 );
			this.HostTxt.Margin = new Padding( 2, 2, 2, 2 );
			this.HostTxt.Name = "HostTxt";
			this.HostTxt.Size = new Size( 188, 20 );
			this.HostTxt.TabIndex = 2;
			this.HostTxt.Enter += new EventHandler( this.HostTxt_Enter );
			this.HostTxt.Leave += new EventHandler( this.HostTxt_Leave );

			this.UsbChk.AutoSize = true;
			this.UsbChk.Location = new Point( 4, 45 );
			this.UsbChk.Margin = new Padding( 2, 2, 2, 2 );
			this.UsbChk.Name = "UsbChk";
			this.UsbChk.Size = new Size( 128, 17 );
			this.UsbChk.TabIndex = 4;
			this.UsbChk.Text = "Include USB Devices";
			this.UsbChk.UseVisualStyleBackColor = true;

			this.NetChk.AutoSize = true;
			this.NetChk.Location = new Point( 4, 22 );
			this.NetChk.Margin = new Padding( 2, 2, 2, 2 );
			this.NetChk.Name = "NetChk";
			this.NetChk.Size = new Size( 146, 17 );
			this.NetChk.TabIndex = 1;
			this.NetChk.Text = "Include Network Devices";
			this.NetChk.UseVisualStyleBackColor = true;
			this.NetChk.CheckedChanged += new EventHandler( this.NetChk_CheckedChanged );

			this.RefreshBtn.Location = new Point( 9, 241 );
			this.RefreshBtn.Margin = new Padding( 2, 2, 2, 2 );
			this.RefreshBtn.Name = "RefreshBtn";
			this.RefreshBtn.Size = new Size( 64, 24 );
			this.RefreshBtn.TabIndex = 1;
			this.RefreshBtn.Text = "&Refresh";
			this.RefreshBtn.UseVisualStyleBackColor = true;
			this.RefreshBtn.Click += new EventHandler( this.RefreshBtn_Click );

			this.OpenBtn.Location = new Point( 304, 241 );
			this.OpenBtn.Margin = new Padding( 2, 2, 2, 2 );
			this.OpenBtn.Name = "OpenBtn";
			this.OpenBtn.Size = new Size( 64, 24 );
			this.OpenBtn.TabIndex = 2;
			this.OpenBtn.Text = "&Open";
			this.OpenBtn.UseVisualStyleBackColor = true;
			this.OpenBtn.Click += new EventHandler( this.OpenBtn_Click );

			this.CancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.CancelBtn.Location = new Point( 372, 241 );
			this.CancelBtn.Margin = new Padding( 2, 2, 2, 2 );
			this.CancelBtn.Name = "CancelBtn";
			this.CancelBtn.Size = new Size( 64, 24 );
			this.CancelBtn.TabIndex = 3;
			this.CancelBtn.Text = "&Cancel";
			this.CancelBtn.UseVisualStyleBackColor = true;
			this.CancelBtn.Click += new EventHandler( this.CancelBtn_Click );

			this.AcceptButton = this.OpenBtn;
			this.AutoScaleDimensions = new SizeF( 6F, 13F );
			this.AutoScaleMode = AutoScaleMode.Font;
			this.CancelButton = this.CancelBtn;
			this.ClientSize = new Size( 445, 275 );
			this.Controls.Add( this.CancelBtn );
			this.Controls.Add( this.OpenBtn );
			this.Controls.Add( this.RefreshBtn );
			this.Controls.Add( this.groupBox1 );
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Margin = new Padding( 2, 2, 2, 2 );
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Chooser";
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Choose Instrument To Open";
			this.Load += new EventHandler( this.Chooser_Load );
			this.groupBox1.ResumeLayout( false );
			this.groupBox1.PerformLayout( );
			this.ResumeLayout( false );
		}
		#endregion
	}
}
