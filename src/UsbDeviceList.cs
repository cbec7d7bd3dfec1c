/*
 * Lists the devices that expose a chosen device interface class in a grid, and hands the VID and
 * PID of the row the user picks back to the caller. add_getdevice maps the combo box text to an
 * interface GUID and asks SetupAPI for the present devices of that interface. For each device it
 * reads the hardware ID, the service and one more registry property into m_DataTable, then binds
 * that table to gv_data. The caller passes in a string array. Choosing a row by button,
 * double-click, Enter or S writes VID and PID into the array's first two slots and closes the
 * form; R scans again and Escape closes without a choice.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Data;

namespace GenericHid
{
    public class UsbDeviceList : System.Windows.Forms.Form
    {
        private DataTable m_DataTable;
        private DataRow m_NewDataRow;
        private System.Windows.Forms.Button btn_getdevice;
        private System.Windows.Forms.ComboBox cmb_deviceinterface;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.GroupBox groupBox1;
        private string[] tmpInfo = new string[5]; //VID PID REV INFOR SERVICE
        /// <summary>
        /// 必要なデザイナ変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.DataGridView gv_data;
        private System.Windows.Forms.Button btn_select;
        private System.Windows.Forms.GroupBox groupBox2;

        public UsbDeviceList(string[] tmpinfo)
        {
            InitializeComponent();
            // The five-slot array set up at the field is replaced here, so selections are written
            // into the caller's own array. That array must have at least two slots, because
            // indices 0 and 1 are written.
            tmpInfo = tmpinfo;
            //從這裡可以看到dataGridView內容呈現的多少
            m_DataTable = new DataTable();
            // The select handlers read Cells[0] and Cells[1], so VID and PID must stay the first
            // two columns added.
            m_DataTable.Columns.Add("VID", typeof(System.String));
            m_DataTable.Columns.Add("PID", typeof(System.String));
            m_DataTable.Columns.Add("REV", typeof(System.String));
            m_DataTable.Columns.Add("INFOR", typeof(System.String));
            m_DataTable.Columns.Add("SERVICE", typeof(System.String));
        }

        // USBパケット通信をするのに必要なデバイスインターフェースのGUIDを返す
        private string GetDeviceInterfaceGUID()
        {
            // Any other text, including an empty combo box, gives string.Empty, which
            // add_getdevice treats as no interface chosen.
            switch (cmb_deviceinterface.Text){
            case "GUID_DEVINTERFACE_COMPORT" : return("86e0d1e0-8089-11d0-9ce4-08003e301f73");
            case "GUID_DEVINTERFACE_HUBCONTROLLER" : return("3abf6f2d-71c4-462a-8a92-1e6861e6af27");
            case "GUID_DEVINTERFACE_USB_HUB" : return("F18A0E88-C30C-11D0-8815-00A0C906BED8");
            case "GUID_DEVINTERFACE_USB_DEVICE" : return("A5DCBF10-6530-11D2-901F-00C04FB951ED");
            default : return string.Empty;
            }
        }

        // USBデバイスを探
        private void add_getdevice()
        {
            String m_Buffer;
            string m_InterfaceName = GetDeviceInterfaceGUID();
            // With no GUID to search for, the error box and the return leave both the grid and the
            // table as they were.
            if (m_InterfaceName == string.Empty){
                MessageBox.Show("請選擇裝置介面", "錯誤訊息", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            gv_data.DataSource = null;
            m_DataTable.Rows.Clear(); //每次都要清除，如果沒有清除，列表內容會顯示重複的

            Guid m_InterfaceGuid = new Guid(m_InterfaceName);
            // DIGCF_PRESENT limits the set to devices attached now, and DIGCF_DEVICEINTERFACE
            // makes SetupAPI treat the GUID as an interface class.
            IntPtr m_DeviceInfoSet = SetupAPI.SetupDiGetClassDevs(ref m_InterfaceGuid, null, this.Handle, SetupAPI.DIGCF_PRESENT | SetupAPI.DIGCF_DEVICEINTERFACE);
            if (m_DeviceInfoSet != SetupAPI.INVALID_HANDLE_VALUE){
                int m_Index = 0;
                // One 2048-byte unmanaged buffer serves all three property reads of every device.
                // Each read overwrites the one before, so each string is copied out before the
                // next call.
                IntPtr m_InfoBuffer = Marshal.AllocHGlobal(2048);
                int m_InfoSize = 2048;
                bool m_Result;
                try{
                    // The index runs 0, 1, 2 and so on, and the loop ends at the first index
                    // SetupDiEnumDeviceInterfaces rejects. A device whose detail call fails is
                    // skipped, but the loop goes on, because m_Result holds only the enumeration
                    // result.
                    do{
                        SP_DEVICE_INTERFACE_DATA m_InterfaceData = new SP_DEVICE_INTERFACE_DATA();
                        // SetupAPI checks cbSize against the struct it expects, so it is set to
                        // the marshalled size before each call.
                        m_InterfaceData.cbSize = Marshal.SizeOf(m_InterfaceData);
                        m_Result = SetupAPI.SetupDiEnumDeviceInterfaces(m_DeviceInfoSet, IntPtr.Zero, ref m_InterfaceGuid, m_Index, ref m_InterfaceData);
                        if (m_Result) {
                            SP_DEVINFO_DATA m_DevInfoData = new SP_DEVINFO_DATA();
                            m_DevInfoData.cbSize = Marshal.SizeOf(m_DevInfoData);

                            SP_DEVICE_INTERFACE_DETAIL_DATA m_InterfaceDetailData = new SP_DEVICE_INTERFACE_DETAIL_DATA();
                            // The header size is 8 in a 64-bit process. In a 32-bit one the struct
                            // is packed, so it is the 4-byte cbSize field plus one character of the
                            // path: 6 under Unicode and 5 under ANSI. SetupAPI checks this value
                            // against the struct layout it expects.
                            m_InterfaceDetailData.cbSize = IntPtr.Size == 8 ? 8 : 4 + Marshal.SystemDefaultCharSize;

                            Int32 m_RequiredSize = 0;
                            // On success this fills m_DevInfoData, which the three property reads
                            // below use to name the device.
                            if (SetupAPI.SetupDiGetDeviceInterfaceDetail(m_DeviceInfoSet, ref m_InterfaceData, ref m_InterfaceDetailData, m_InfoSize, ref m_RequiredSize, ref m_DevInfoData)){
                                int m_PropertyRegDataType = 0;
                                int m_RequiredPropertySize = 0;

                                // A row is added for every device whose detail call succeeded,
                                // even when all three property reads fail; any column left unset
                                // holds DBNull.
                                m_NewDataRow = m_DataTable.NewRow();

                                if (SetupAPI.SetupDiGetDeviceRegistryProperty(m_DeviceInfoSet, ref m_DevInfoData, SetupAPI.SPDRP_HARDWAREID, ref m_PropertyRegDataType, m_InfoBuffer, m_InfoSize, ref m_RequiredPropertySize)){
                                    // PtrToStringAuto stops at the first null character, so only
                                    // the first ID in the hardware ID multi-string is parsed.
                                    m_Buffer = Marshal.PtrToStringAuto(m_InfoBuffer);
                                    m_Buffer = m_Buffer.ToUpper();
                                    // VID_, PID_ and REV_ are each followed by four characters; a
                                    // marker the hardware ID lacks, as a root hub's does, leaves
                                    // its column empty. Upper-casing first makes the search
                                    // case-insensitive, so "usb\vid_1234&pid_5678&rev_0100" gives
                                    // 1234, 5678 and 0100.
                                    if (m_Buffer.Contains("VID_")) m_NewDataRow["VID"] = m_Buffer.Substring(m_Buffer.IndexOf("VID_") + 4, 4);
                                    if (m_Buffer.Contains("PID_")) m_NewDataRow["PID"] = m_Buffer.Substring(m_Buffer.IndexOf("PID_") + 4, 4);
                                    if (m_Buffer.Contains("REV_")) m_NewDataRow["REV"] = m_Buffer.Substring(m_Buffer.IndexOf("REV_") + 4, 4);
                                }
                                if (SetupAPI.SetupDiGetDeviceRegistryProperty(m_DeviceInfoSet, ref m_DevInfoData, SetupAPI.SPDRP_SERVICE, ref m_PropertyRegDataType, m_InfoBuffer, m_InfoSize, ref m_RequiredPropertySize)){
                                    m_NewDataRow["SERVICE"] = Marshal.PtrToStringAuto(m_InfoBuffer);
                                }
                                // Uses the same buffer and pattern as the SERVICE read. The text
                                // of property code 13 goes into INFOR unchanged, and a failed read
                                // leaves that column DBNull.
                                if (SetupAPI.SetupDiGetDeviceRegistryProperty(m_DeviceInfoSet, ref m_DevInfoData, 13, ref m_PropertyRegDataType, m_InfoBuffer, m_InfoSize, ref m_RequiredPropertySize)){
                                    m_NewDataRow["INFOR"] = Marshal.PtrToStringAuto(m_InfoBuffer);
                                }
                                m_DataTable.Rows.Add(m_NewDataRow); 
                            }
                        }
                        m_Index++;
                    } while (m_Result);

                    // The grid was unbound before the table was cleared, so binding it again shows the
                    // refilled rows in place of the old ones.
                    gv_data.DataSource = m_DataTable;
                } finally {
                    Marshal.FreeHGlobal(m_InfoBuffer);
                    // Because this is in finally, the info set and buffer are released even when
                    // parsing throws. An example is Substring when fewer than four characters
                    // follow a marker.
                    SetupAPI.SetupDiDestroyDeviceInfoList(m_DeviceInfoSet);
                }
            }
        }

        private void btn_getdevice_Click(object sender, EventArgs e)
        {
            add_getdevice();
        }

        private void UsbDeviceList_Load(object sender, EventArgs e)
        {
            // Preselects the one item the combo box lists, so the first scan runs without any
            // input from the user.
            cmb_deviceinterface.Text = "GUID_DEVINTERFACE_USB_DEVICE";
            add_getdevice();
        }

        // False when no device row is current, as when the list is empty or the blank row for a new
        // entry is current; the select handlers then choose nothing.
        private bool DeviceRowIsCurrent
        {
            get { return gv_data.CurrentRow != null && !gv_data.CurrentRow.IsNewRow; }
        }

        private void btn_select_Click(object sender, EventArgs e)
        {
            // The guard keeps CurrentRow usable. A VID or PID cell left unset holds DBNull, whose
            // ToString gives an empty string.
            if (!DeviceRowIsCurrent) return;
            tmpInfo[0] = gv_data.Rows[gv_data.CurrentRow.Index].Cells[0].Value.ToString();
            tmpInfo[1] = gv_data.Rows[gv_data.CurrentRow.Index].Cells[1].Value.ToString();
            // tmpInfo is already written, so the choice stays in the caller's array after the form
            // is gone.
            this.Dispose();
            this.Close();
        }

        private void UsbDeviceList_Load_1(object sender, EventArgs e)
        {
            // Same as UsbDeviceList_Load; this is the handler InitializeComponent attaches to
            // Load.
            cmb_deviceinterface.Text = "GUID_DEVINTERFACE_USB_DEVICE";
            add_getdevice();
        }

        private void gv_data_DoubleClick(object sender, EventArgs e)
        {
            // The same selection as btn_select_Click, started by double-clicking the grid.
            if (!DeviceRowIsCurrent) return;
            tmpInfo[0] = gv_data.Rows[gv_data.CurrentRow.Index].Cells[0].Value.ToString();
            tmpInfo[1] = gv_data.Rows[gv_data.CurrentRow.Index].Cells[1].Value.ToString();
            this.Dispose();
            this.Close();
        }

        /// <summary>
        /// Enter or S selects the current row, R scans again with the current combo text, and
        /// Escape closes with tmpInfo unchanged. The checks are separate ifs, but a key code can
        /// match at most one of them.
        /// </summary>
        private void gv_data_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter && DeviceRowIsCurrent){
                tmpInfo[0] = gv_data.Rows[gv_data.CurrentRow.Index].Cells[0].Value.ToString();
                tmpInfo[1] = gv_data.Rows[gv_data.CurrentRow.Index].Cells[1].Value.ToString();
                this.Dispose();
                this.Close();
            }
            if (e.KeyCode == Keys.S && DeviceRowIsCurrent){
                tmpInfo[0] = gv_data.Rows[gv_data.CurrentRow.Index].Cells[0].Value.ToString();
                tmpInfo[1] = gv_data.Rows[gv_data.CurrentRow.Index].Cells[1].Value.ToString();
                this.Dispose();
                this.Close();
            }
            if (e.KeyCode == Keys.R){
                add_getdevice();
            }
            if (e.KeyCode == Keys.Escape){
                this.Close();
            }
        }

        /// <summary>
        /// The same key map as gv_data_KeyDown, attached to the form's own KeyDown.
        /// </summary>
        private void UsbDeviceList_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter && DeviceRowIsCurrent){
                tmpInfo[0] = gv_data.Rows[gv_data.CurrentRow.Index].Cells[0].Value.ToString();
                tmpInfo[1] = gv_data.Rows[gv_data.CurrentRow.Index].Cells[1].Value.ToString();
                this.Dispose();
                this.Close();
            }
            if (e.KeyCode == Keys.S && DeviceRowIsCurrent){
                tmpInfo[0] = gv_data.Rows[gv_data.CurrentRow.Index].Cells[0].Value.ToString();
                tmpInfo[1] = gv_data.Rows[gv_data.CurrentRow.Index].Cells[1].Value.ToString();
                this.Dispose();
                this.Close();
            }
            if (e.KeyCode == Keys.R){
                add_getdevice();
            }
            if (e.KeyCode == Keys.Escape){
                this.Close();
            }
        }

        /// <summary>
        /// 使用されているリソースに後処理を実行します。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Designer components are released only on explicit disposal; the base call releases
            // the form itself.
            if (disposing)
            {
                if (components != null) {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region コンポーネント デザイナで生成されたコード
        /// <summary>
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UsbDeviceList));
            this.btn_getdevice = new System.Windows.Forms.Button();
            this.cmb_deviceinterface = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.gv_data = new System.Windows.Forms.DataGridView();
            this.btn_select = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gv_data)).BeginInit();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // btn_getdevice
            // 
            this.btn_getdevice.Font = new System.Drawing.Font("Arial", 8F);
            this.btn_getdevice.Location = new System.Drawing.Point(90, 12);
            this.btn_getdevice.Name = "btn_getdevice";
            this.btn_getdevice.Size = new System.Drawing.Size(61, 31);
            this.btn_getdevice.TabIndex = 2;
            this.btn_getdevice.Text = "Reset(R)";
            this.btn_getdevice.UseVisualStyleBackColor = true;
            this.btn_getdevice.Click += new System.EventHandler(this.btn_getdevice_Click);
            // 
            // cmb_deviceinterface
            // 
            this.cmb_deviceinterface.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmb_deviceinterface.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cmb_deviceinterface.FormattingEnabled = true;
            this.cmb_deviceinterface.Items.AddRange(new object[] {
            "GUID_DEVINTERFACE_USB_DEVICE"});
            this.cmb_deviceinterface.Location = new System.Drawing.Point(83, 10);
            this.cmb_deviceinterface.Name = "cmb_deviceinterface";
            this.cmb_deviceinterface.Size = new System.Drawing.Size(333, 22);
            this.cmb_deviceinterface.TabIndex = 33;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(17, 15);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(60, 14);
            this.label1.TabIndex = 3;
            this.label1.Text = "Device I/F :";
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.gv_data);
            this.groupBox1.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBox1.Location = new System.Drawing.Point(14, 94);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(401, 194);
            this.groupBox1.TabIndex = 4;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Device List";
            // 
            // gv_data
            // 
            this.gv_data.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.gv_data.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.gv_data.Location = new System.Drawing.Point(15, 26);
            this.gv_data.Name = "gv_data";
            this.gv_data.ReadOnly = true;
            this.gv_data.RowTemplate.Height = 24;
            this.gv_data.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.gv_data.Size = new System.Drawing.Size(369, 151);
            this.gv_data.TabIndex = 0;
            this.gv_data.DoubleClick += new System.EventHandler(this.gv_data_DoubleClick);
            this.gv_data.KeyDown += new System.Windows.Forms.KeyEventHandler(this.gv_data_KeyDown);
            // 
            // btn_select
            // 
            this.btn_select.Font = new System.Drawing.Font("Arial", 8F);
            this.btn_select.Location = new System.Drawing.Point(6, 12);
            this.btn_select.Name = "btn_select";
            this.btn_select.Size = new System.Drawing.Size(64, 31);
            this.btn_select.TabIndex = 1;
            this.btn_select.Text = "Select(S)";
            this.btn_select.UseVisualStyleBackColor = true;
            this.btn_select.Click += new System.EventHandler(this.btn_select_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.btn_select);
            this.groupBox2.Controls.Add(this.btn_getdevice);
            this.groupBox2.Location = new System.Drawing.Point(14, 40);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(402, 49);
            this.groupBox2.TabIndex = 6;
            this.groupBox2.TabStop = false;
            // 
            // UsbDeviceList
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(427, 300);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.cmb_deviceinterface);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UsbDeviceList";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "UsbDeviceList";
            this.Load += new System.EventHandler(this.UsbDeviceList_Load_1);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.UsbDeviceList_KeyDown);
            this.groupBox1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gv_data)).EndInit();
            this.groupBox2.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
