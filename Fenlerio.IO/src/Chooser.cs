/*
 * Shows a modal dialog that finds the attached devices and groups them in a tree under one
 * computer node, using the class held in the high byte of each product ID, then returns the path
 * of the device chosen. On load and on Refresh, DoDeviceEnum rebuilds both the tree and the
 * m_Devices list. Selecting a leaf node looks up its name in that list to fill the property list
 * and enable Open. Open, or a double-click on a leaf, copies the selected node's name into
 * DevicePath and sets IsDeviceSelected, and the form then closes with OK, so callers read both
 * properties after ShowDialog returns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;


namespace Fenlerio.IO
{
    public class Chooser : System.Windows.Forms.Form
    {
        // Required designer variable.
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TreeView deviceTree;
        private System.Windows.Forms.ListView deviceDetails;
        private System.Windows.Forms.ColumnHeader colParam;
        private System.Windows.Forms.ColumnHeader colValue;
        private System.Windows.Forms.Button btnOpen;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnRefresh;
        private System.Windows.Forms.ImageList devTreeImgs;
        private System.Windows.Forms.Label lblDevTree;
        private System.Windows.Forms.Label lblDevProp;
        
        protected List<EnumFilter> m_Filter;
        protected string m_DevPath;
        protected bool m_IsDeviceSelected;
        /// <summary>
        /// Devices found by the last enumeration. The selection handler searches this list by path,
        /// so it must be rebuilt whenever the tree is.
        /// </summary>
        protected List<DevInfo> m_Devices;
        /// <summary>
        /// Known device classes, keyed by the product ID with its low byte cleared. Each entry
        /// gives a tree folder its caption and the icons of the devices under it.
        /// </summary>
        private Dictionary<ushort, DevClassInfo> m_Classes;
  
        #region Windows form code
      
        //Clean up any resources being used.
        protected override void Dispose( bool disposing )
        {
            // Managed components such as the image list are released only on an explicit Dispose;
            // the finalizer path skips them.
            if( disposing )
            {
                if (components != null)
                    components.Dispose();
            }
            base.Dispose( disposing );
        }
		
        // NOTE: The following procedure is required by the Windows Form Designer.
        // It can be modified using the Windows Form Designer.  
        // Do not modify it using the code editor.
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Chooser));
            this.deviceTree = new System.Windows.Forms.TreeView();
            this.devTreeImgs = new System.Windows.Forms.ImageList(this.components);
            this.deviceDetails = new System.Windows.Forms.ListView();
            this.colParam = new System.Windows.Forms.ColumnHeader();
            this.colValue = new System.Windows.Forms.ColumnHeader();
            this.btnOpen = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnRefresh = new System.Windows.Forms.Button();
            this.lblDevTree = new System.Windows.Forms.Label();
            this.lblDevProp = new System.Windows.Forms.Label();
            this.SuspendLayout();
            this.deviceTree.FullRowSelect = true;
            this.deviceTree.HideSelection = false;
            this.deviceTree.ImageIndex = 0;
            this.deviceTree.ImageList = this.devTreeImgs;
            this.deviceTree.Location = new System.Drawing.Point(12, 29);
            this.deviceTree.Name = "deviceTree";
            this.deviceTree.SelectedImageIndex = 0;
            this.deviceTree.Size = new System.Drawing.Size(233, 248);
            this.deviceTree.TabIndex = 0;
            this.deviceTree.NodeMouseDoubleClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.deviceTree_NodeMouseDoubleClick);
            this.deviceTree.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.deviceTree_AfterSelect);
            // 
            // devTreeImgs
            // 
            this.devTreeImgs.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("devTreeImgs.ImageStream")));
            this.devTreeImgs.TransparentColor = System.Drawing.Color.Transparent;
            this.devTreeImgs.Images.SetKeyName(0, "logo16.ico");
            this.devTreeImgs.Images.SetKeyName(1, "computer.ico");
            this.devTreeImgs.Images.SetKeyName(2, "folder-closed.ico");
            this.devTreeImgs.Images.SetKeyName(3, "folder-opened.ico");
            this.devTreeImgs.Images.SetKeyName(4, "accessories.ico");
            this.devTreeImgs.Images.SetKeyName(5, "ldd.ico");
            this.devTreeImgs.Images.SetKeyName(6, "tc.ico");
            this.deviceDetails.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colParam,
            this.colValue});
            this.deviceDetails.FullRowSelect = true;
            this.deviceDetails.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.deviceDetails.Location = new System.Drawing.Point(251, 29);
            this.deviceDetails.MultiSelect = false;
            this.deviceDetails.Name = "deviceDetails";
            this.deviceDetails.Size = new System.Drawing.Size(354, 248);
            this.deviceDetails.TabIndex = 2;
            this.deviceDetails.UseCompatibleStateImageBehavior = false;
            this.deviceDetails.View = System.Windows.Forms.View.Details;
            // 
            // colParam
            // 
            this.colParam.Text = "Parameter Name";
            this.colParam.Width = 140;
            // 
            // colValue
            // 
            this.colValue.Text = "Parameter Value";
            this.colValue.Width = 187;
            // 
            // btnOpen
            // 
            this.btnOpen.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOpen.Location = new System.Drawing.Point(12, 283);
            this.btnOpen.Name = "btnOpen";
            this.btnOpen.Size = new System.Drawing.Size(83, 30);
            this.btnOpen.TabIndex = 3;
            this.btnOpen.Text = "&Open";
            this.btnOpen.UseVisualStyleBackColor = true;
            this.btnOpen.Click += new System.EventHandler(this.btnOpen_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(101, 283);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(83, 30);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // btnRefresh
            // 
            this.btnRefresh.Location = new System.Drawing.Point(522, 283);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new System.Drawing.Size(83, 30);
            this.btnRefresh.TabIndex = 5;
            this.btnRefresh.Text = "&Refresh";
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
            // 
            // lblDevTree
            // 
            this.lblDevTree.AutoSize = true;
            this.lblDevTree.Location = new System.Drawing.Point(9, 9);
            this.lblDevTree.Name = "lblDevTree";
            this.lblDevTree.Size = new System.Drawing.Size(96, 13);
            this.lblDevTree.TabIndex = 6;
            this.lblDevTree.Text = "Devices Detected:";
            // 
            // lblDevProp
            // 
            this.lblDevProp.AutoSize = true;
            this.lblDevProp.Location = new System.Drawing.Point(248, 9);
            this.lblDevProp.Name = "lblDevProp";
            this.lblDevProp.Size = new System.Drawing.Size(94, 13);
            this.lblDevProp.TabIndex = 7;
            this.lblDevProp.Text = "Device Properties:";
            // 
            // Chooser
            // 
            this.AcceptButton = this.btnOpen;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(617, 319);
            this.Controls.Add(this.lblDevProp);
            this.Controls.Add(this.lblDevTree);
            this.Controls.Add(this.btnRefresh);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOpen);
            this.Controls.Add(this.deviceDetails);
            this.Controls.Add(this.deviceTree);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Chooser";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Select Device To Open";
            this.Load += new System.EventHandler(this.Chooser_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        #region Properties

        /// <summary>
        /// Passed unchanged to the device enumeration. If it is left null, the next enumeration
        /// replaces it with an empty list.
        /// </summary>
        public List<EnumFilter> Filter;

        /// <summary>
        /// Holds the tree node name, which is the device path, of the device chosen with Open or a
        /// double-click. It is meaningful only when IsDeviceSelected is true.
        /// </summary>
        public string DevicePath
        {
            get
            {
                return m_DevPath;
            }
            protected set
            {
                m_DevPath = value;
            }
        }

        /// <summary>
        /// Reset to false each time the form loads, and set to true only when a device is opened.
        /// </summary>
        public bool IsDeviceSelected
        {
            get
            {
                return m_IsDeviceSelected;
            }
            protected set
            {
                m_IsDeviceSelected = value;
            }
        }

        #endregion

        #region Constructors

        /// Chooser
        /// ---------------------------
        /// 
        /// Class constructor, initializes the
        /// windows form and then builds the
        /// table of known device classes.
        public Chooser()
        {
            InitializeComponent();
            // Every key has a zero low byte so it matches the masked product ID used during
            // enumeration; Dictionary.Add throws if a key is repeated.
            m_Classes = new Dictionary<ushort, DevClassInfo>();
            m_Classes.Add(0x0000, new DevClassInfo(0x0000, "Development and Diagnostics Tools", IconEnum.IconLorderel, IconEnum.IconLorderel));
            m_Classes.Add(0x0100, new DevClassInfo(0x0100, "Laser Diode Driver Components", IconEnum.IconProdLdd, IconEnum.IconProdLdd));
            m_Classes.Add(0x0200, new DevClassInfo(0x0200, "Temperature Controller Components", IconEnum.IconProdTc, IconEnum.IconProdTc));
            m_Classes.Add(0x1000, new DevClassInfo(0x1000, "Laser Diode Driver Modules", IconEnum.IconProdLdd, IconEnum.IconProdLdd));
            m_Classes.Add(0x1100, new DevClassInfo(0x1100, "Temperature Controller Modules", IconEnum.IconProdTc, IconEnum.IconProdTc));
            m_Classes.Add(0x2000, new DevClassInfo(0x2000, "Laser Diode Driver Eval Boards", IconEnum.IconProdLdd, IconEnum.IconProdLdd));
            m_Classes.Add(0x2100, new DevClassInfo(0x2100, "Temperature Controller Eval Boards", IconEnum.IconProdTc, IconEnum.IconProdTc));
            m_Classes.Add(0x3000, new DevClassInfo(0x3000, "Laser Diode Driver Instruments", IconEnum.IconProdLdd, IconEnum.IconProdLdd));
            m_Classes.Add(0x3100, new DevClassInfo(0x3100, "Temperature Controller Instruments", IconEnum.IconProdTc, IconEnum.IconProdTc));
            m_Classes.Add(0x4000, new DevClassInfo(0x4000, "Hybrid/System Solutions", IconEnum.IconProdAcc, IconEnum.IconProdAcc));
            m_Classes.Add(0xF000, new DevClassInfo(0xF000, "In-House Test Fixtures", IconEnum.IconLorderel, IconEnum.IconLorderel));
        }
        #endregion

        #region Methods

        /// <summary>
        /// Rebuilds the tree from a fresh enumeration. Returns false when the enumeration call
        /// fails, leaving the tree and the details list empty.
        /// </summary>
        protected bool DoDeviceEnum()
        {
            DevClassInfo tempClass = new DevClassInfo();
            TreeNode child;
            Device tempDevice = new Device();    // Temp device object to use
            if (Filter == null)
            {
                Filter = new List<EnumFilter>();
            }

            // Clear class "globals"
            m_Devices = new List<DevInfo>();
            // Both views are cleared before enumerating so that a refresh never shows devices from
            // the previous pass.
            this.deviceTree.Nodes.Clear();
            this.deviceDetails.Items.Clear();

			// Enumerate into the tree view then expand
            if (tempDevice.EnumDevices(m_Devices, Filter))
            {
                TreeNode root = this.deviceTree.Nodes.Add("COMPUTER", "My Computer", (int)IconEnum.IconComputer, (int)IconEnum.IconComputer);
                TreeNode[] nodes;
                foreach (DevInfo dev in m_Devices)
                {
                    // Searches the whole tree for an existing folder for this device's class, so
                    // devices of one class share a folder whatever order they arrive in.
                    nodes = this.deviceTree.Nodes.Find(DevClassInfo.MakeClassKey(dev.ProductID), true);
                    // For example, product ID 0x2105 masks to 0x2100, the Temperature Controller
                    // Eval Boards class.
                    ushort classID = (ushort)(dev.ProductID & 0xFF00);
                    // The class table is looked up again only when this class differs from the one
                    // used for the previous device.
                    if ((dev.ProductID & 0xFF00) != tempClass.DeviceClass)
                    {
                        m_Classes.TryGetValue(classID, out tempClass);
                    }
                    if (nodes.Length != 0)
                    {
                        child = nodes[0];
                    }
                    else
                    {
                        child = root.Nodes.Add(tempClass.ClassKey, tempClass.Description,
                            (int)IconEnum.IconFolderClosed, (int)IconEnum.IconFolderClosed);
                    }
                    // The node key is the device path. The selection handler matches it against
                    // m_Devices, and it becomes DevicePath when the device is opened.
                    child.Nodes.Add(dev.DevicePath, dev.ModelNumber,
                            (int)tempClass.UnselectedImageId, (int)tempClass.SelectedImageId);
                }
                root.Expand();
                // When there is only one class folder, it is expanded too so its devices show at
                // once.
                if (root.Nodes.Count == 1)
                {
                    root.Nodes[0].Expand();
                }
            }
            else
            {
                this.btnOpen.Enabled = false;
                return (false);
            }
            // Nothing is selected after the rebuild, so Open stays disabled until a device node is
            // chosen.
            this.btnOpen.Enabled = false;
            return (true);
        }        
        #endregion

        #region Event Handlers

        private void deviceTree_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
        {
            this.deviceDetails.Items.Clear();
            // Nodes without children are treated as devices. Class folders have children and the
            // computer node has no parent, so selecting them disables Open.
            if (e.Node.Nodes.Count == 0 && e.Node.Parent != null)
            {
                DevInfo dev = null;
                foreach (DevInfo d in this.m_Devices)
                {
                    if (d.DevicePath == e.Node.Name)
                    {
                        dev = d;
                        break;
                    }
                }
                if(dev != null)
                {
                    ListViewItem item;
                    ListViewGroup group;
                    group = this.deviceDetails.Groups.Add("device", "Device Details");
                    item = this.deviceDetails.Items.Add("Model Number");
                    item.SubItems.Add(dev.ModelNumber);
                    item.Group = group;
                    item = this.deviceDetails.Items.Add("Serial Number");
                    item.SubItems.Add(dev.SerialNumber);
                    item.Group = group;
                    item = this.deviceDetails.Items.Add("Firmware Version");
                    item.SubItems.Add(dev.FirmwareVersion);
                    item.Group = group;
                    item = this.deviceDetails.Items.Add("Description");
                    item.SubItems.Add(dev.Description);
                    item.Group = group;
                    item = this.deviceDetails.Items.Add("Number of Channels");
                    item.SubItems.Add(dev.ChannelCount.ToString());
                    item.Group = group;

                    // Each channel gets its own group. Keys count from zero but captions count
                    // from one, so index 0 shows as Channel 1. An empty name is shown as (None
                    // Assigned).
                    for (int i = 0; i < dev.ChannelNames.Length; i++)
                    {
                        string key = string.Format("channel{0}", i);
                        string value = (dev.ChannelNames[i].Length > 0) ? dev.ChannelNames[i] : "(None Assigned)";
                        group = this.deviceDetails.Groups.Add(key, string.Format("Channel {0}", i+1));
                        item = this.deviceDetails.Items.Add("Channel Description");
                        item.SubItems.Add(value);
                        item.Group = group;
                    }
                }
                this.btnOpen.Enabled = true;
            }
            else
            {
                this.btnOpen.Enabled = false;
            }
        }

        private void Chooser_Load(object sender, System.EventArgs e)
        {
            IsDeviceSelected = false;                                                   
            // The result is not checked; if enumeration fails, the dialog opens with an empty
            // tree.
            DoDeviceEnum();
        }

        private void btnRefresh_Click(object sender, System.EventArgs e)
        {
            // Redo device enumeration
            DoDeviceEnum();
        }

        private void btnOpen_Click(object sender, System.EventArgs e)
        {
            IsDeviceSelected = true;
            // Because the button's DialogResult is OK, the dialog closes after this handler has
            // recorded the selection.
            DevicePath = this.deviceTree.SelectedNode.Name;
        }

        private void deviceTree_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // Only a leaf device node is opened. Setting DialogResult closes the modal form just
            // as the Open button does.
            if (e.Node.FirstNode == null && e.Node.Parent != null)
            {
                IsDeviceSelected = true;
                DevicePath = this.deviceTree.SelectedNode.Name;
                this.DialogResult = DialogResult.OK;
            }
        }

        #endregion
    }
}
