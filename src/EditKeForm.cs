/*
 * Edits the hotkey list in a grid and saves it back to the XML file named by
 * AppRegistry.keysFileName. The constructor reads every HotKey element into the grid and into a
 * parallel DataTable, keeping two hidden numeric columns (modifier bits and key code) beside the
 * display text. While the form is shown, a global low-level keyboard hook records the keys pressed
 * in the first column and turns them into a combination; a modifier-held mouse click does the same
 * for mouse buttons. WriteXml rebuilds the file from the grid rows. OK, Cancel and closing each
 * reapply the main hotkey on/off state, reload the main key file and remove the hook.
 */
namespace HotKeys
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using System.Xml;
    using System.Xml.Linq;
    using FenlazaCommonLib;

    /// <summary>
    /// 热键编辑对话框
    /// </summary>
    public class EditKeForm : Form 
    {
        #region Fields
        /// <summary>
        /// Message ids the low-level keyboard hook receives in wParam; the SYS variants arrive
        /// while Alt is held, so key-down and key-up each test both.
        /// </summary>
        const int WM_KEYDOWN = 0x0100;
        const int WM_KEYUP = 0x0101;
        const int WM_SYSKEYDOWN = 0x0104;
        const int WM_SYSKEYUP = 0x0105;
        private bool _isLoaded = false;
        /// <summary>
        /// Held in a field so the delegate passed to the native hook stays reachable and is not
        /// garbage-collected while Windows can still call it.
        /// </summary>
        private WindowsHook.HookProc _keyupProc;
        /// <summary>
        /// Handle returned by SetWindowsHookEx in install; uninstall releases it and sets it back
        /// to IntPtr.Zero.
        /// </summary>
        private IntPtr _keyupHook;
        private Keys _key;
        private DataGridView _dv;
        /// <summary>
        /// The constructor reads this file, so changing XmlFile afterwards only affects later
        /// WriteXml calls.
        /// </summary>
        private String _xmlFile = AppRegistry.keysFileName;
        /// <summary>
        /// Kept beside the grid with the same five column names, so the names can be used in
        /// DataView sort expressions; WriteXml reads the grid, not this table.
        /// </summary>
        private DataTable _dataTable = new DataTable("hotkeys");
        private Dictionary<int, string> mouseKeyMap = new Dictionary<int, string>();
        private Dictionary<int, string> modifiersKeyMap = new Dictionary<int, string>();
        private bool isFirstKeyUp = true;
        private bool _mouseClicked = false;
        /// <summary>
        /// Virtual key codes still held down, and codes released since the last completed capture;
        /// a capture completes when the first list empties.
        /// </summary>
        private List<int> _keydownLst = new List<int>();
        private List<int> _keyupLst = new List<int>();
        private BindingSource _bds = new BindingSource();
        private IContainer components = null;
        #endregion

        #region  Properties

        public string XmlFile
        {
            get => _xmlFile;
            set => _xmlFile = value;
        }

        /// <summary>
        /// Rebuilds the five-column schema only if the table was set to null.
        /// </summary>
        public DataTable Dt
        {
            get
            {
                if (_dataTable == null)
                {
                    _dataTable = new DataTable("hotkeys");
                    _dataTable.Columns.Add("快捷键", typeof(string));
                    _dataTable.Columns.Add("命令名", typeof(string));
                    _dataTable.Columns.Add("备注", typeof(string));
                    _dataTable.Columns.Add("组合键", typeof(int));
                    _dataTable.Columns.Add("字母键", typeof(int));
                }
                return _dataTable;
            }
            set
            {
                _dataTable = value;
            }
        }

        public WindowsHook.HookProc KeyupProc
        {
            get => _keyupProc;
            set => _keyupProc = value;
        }

        /// <summary>
        /// The getter always returns dataGridView1; a value set here is kept only in _dv.
        /// </summary>
        public DataGridView Dv
        {
            get => dataGridView1;
            set => _dv = value;
        }

        public BindingSource Bds
        {
            get => _bds;
            set => _bds = value;
        }

        public bool IsLoaded
        {
            get => _isLoaded;
            set => _isLoaded = value;
        }
        #endregion

        public EditKeForm()
        {
            // The hook procedure checks this flag and ignores keys until EditKeForm_Shown has
            // installed the hook.
            IsLoaded = false;
            _dataTable.Columns.Add("快捷键", typeof(string));
            _dataTable.Columns.Add("命令名", typeof(string));
            _dataTable.Columns.Add("备注", typeof(string));
            _dataTable.Columns.Add("组合键", typeof(int));
            _dataTable.Columns.Add("字母键", typeof(int));
            // The constructor stores the delegate so install can pass it to SetWindowsHookEx.
            this.KeyupProc = new WindowsHook.HookProc(this.HotKeyDefineProc);
            // Creates dataGridView1, so it must run before any grid column is added.
            this.InitializeComponent();
            this.dataGridView1.Columns.Add("快捷键", "快捷键");
            this.dataGridView1.Columns.Add("命令名", "命令名");
            this.dataGridView1.Columns.Add("备注", "备注");
            this.dataGridView1.Columns.Add("组合键", "组合键");
            this.dataGridView1.Columns.Add("字母键", "字母键");
            this.dataGridView1.Columns[0].Width = 120;
            this.dataGridView1.Columns[1].Width = 80;
            this.dataGridView1.Columns[2].Width = 120;
            this.dataGridView1.Columns[3].Width = 120;
            // Columns 3 and 4 hold the numeric modifier and key code that WriteXml saves; only the
            // text in column 0 is shown to the user.
            this.dataGridView1.Columns[3].Visible = false;
            this.dataGridView1.Columns[4].Width = 120;
            this.dataGridView1.Columns[4].Visible = false;
            // readXml writes cells by index 0 to 4, so the columns must exist first.
            this.readXml();
            foreach (DataGridViewColumn dgvColu in dataGridView1.Columns)
            {
                dgvColu.SortMode = DataGridViewColumnSortMode.Automatic;
            }
        }

        /// <summary>
        /// 判断数据项是否为空
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
        private bool IsIncomplete(int row)
        {
            // A row counts as complete when command, modifier and key cells are all non-null; the
            // remark may be empty. WriteXml skips incomplete rows.
            if (dataGridView1["命令名", row].Value != null && dataGridView1["组合键", row].Value != null && dataGridView1["字母键", row].Value != null)
                return false;
            return true;
        }

        /// <summary>
        /// windows全局键盘监控（安装钩子）
        /// </summary>
        internal void install()
        {
            Process curProcess = Process.GetCurrentProcess();
            ProcessModule curModule = curProcess.MainModule;
            // The handle of the current process's main module is passed as the module for the
            // global low-level hook.
            IntPtr hModuleInstance = WindowsHook.GetModuleHandle(curModule.ModuleName);
            // Thread id 0 makes the WH_KEYBOARD_LL hook see keyboard input for the whole desktop,
            // not just this form.
            _keyupHook = WindowsHook.SetWindowsHookEx(HookType.WH_KEYBOARD_LL, this.KeyupProc, hModuleInstance, 0);
        }


        /// <summary>
        /// 解除建立的钩子
        /// </summary>
        internal void uninstall()
        {
            WindowsHook.UnhookWindowsHookEx(this._keyupHook);
            this._keyupHook = IntPtr.Zero;
        }

        /// <summary>
        /// 读取配置文件并为datagridview绑定数据源
        /// </summary>
        internal void readXml()
        {
            mouseKeyMap[0x0201] = "LBUTTONDOWN";
            mouseKeyMap[0x0202] = "LBUTTONUP";
            mouseKeyMap[0x0203] = "LBUTTONDBLCLK";
            mouseKeyMap[0x0204] = "RBUTTONDOWN";
            mouseKeyMap[0x0205] = "RBUTTONUP";
            mouseKeyMap[0x0206] = "RBUTTONDBLCLK";
            mouseKeyMap[0x0207] = "MBUTTONDOWN";
            this.SuspendLayout();
            XmlDocument xmldoc = new XmlDocument();
            XmlReaderSettings xrs = new XmlReaderSettings();
            xrs.IgnoreComments = true;
            // Clears any rows from a previous read before the file is loaded again.
            foreach (DataRow dr in _dataTable.Rows)
            {
                _dataTable.Rows.Remove(dr);
            }
            // Comments are skipped while reading, so each child of the root reaches the XmlElement
            // cast as a HotKey element.
            using (XmlReader xr = XmlReader.Create(this._xmlFile, xrs))
            {
                xmldoc.Load(xr);
                XmlElement xe = xmldoc.DocumentElement;    //文档元素
                int rRow = 0;
                // Each child must contain Modifiers, VirtualKey, Command and Remark; a missing one
                // gives a null node and the InnerText read throws.
                foreach (var node in xe)
                {
                    string command = "";
                    string key = "";
                    HotKeys hKeys = HotKeys.None;
                    XmlElement xele = node as XmlElement;
                    string modifier = xele.GetElementsByTagName("Modifiers")[0].InnerText;
                    // The stored modifier bits are shifted 16 places up so they sit in the
                    // modifier part of the HotKeys value; e.g. a stored 2 becomes 0x20000, OR-ed
                    // with the key code.
                    hKeys = hKeys | (HotKeys)(Convert.ToInt32(modifier) << 16);
                    string vkey = xele.GetElementsByTagName("VirtualKey")[0].InnerText;
                    hKeys = hKeys | (HotKeys)Convert.ToInt16(vkey);
                    HotKeyKeyEventArgs hke = new HotKeyKeyEventArgs(hKeys, Keys.None);
                    command = xele.GetElementsByTagName("Command")[0].InnerText;
                    string tips = xele.GetElementsByTagName("Remark")[0].InnerText;
                    // Display text is "Modifiers+Key" when modifiers are present, otherwise just
                    // the key name.
                    if (hke.Modifiers != 0)
                        key = key + hke.Modifiers.ToString() + "+" + hke.KeyCode.ToString();
                    else
                        key = hke.KeyCode.ToString();
                    // Rows are appended in file order, so rRow matches the new row's index.
                    dataGridView1.Rows.Add();
                    dataGridView1[0, rRow].Value = key;
                    dataGridView1[1, rRow].Value = command;
                    dataGridView1[2, rRow].Value = tips;
                    dataGridView1[3, rRow].Value = Convert.ToInt16(modifier);
                    dataGridView1[4, rRow].Value = Convert.ToInt16(vkey);
                    rRow++;
                    _dataTable.Rows.Add(key, command, tips, Convert.ToInt16(modifier), Convert.ToInt16(vkey));
                }
                this.ResumeLayout(false);
                this.PerformLayout();
            }
        }

        /// <summary>
        /// 将编辑界面的数据写入配置文件
        /// </summary>
        internal void WriteXml()
        {
            // The whole file is loaded so that elements other than HotKey under the root are kept;
            // only the HotKey children are replaced.
            XElement xml = XElement.Load(this._xmlFile);
            IEnumerable<XElement> xe = xml.Elements("HotKey");
            if (xe.Count() > 0)
            {
                xe.Remove();
            }
            for (int rRow = 0; rRow < dataGridView1.Rows.Count; rRow++)
            {
                // Incomplete rows are dropped silently instead of being written with missing
                // elements.
                if (this.IsIncomplete(rRow)) continue;
                XElement xeAdd = new XElement("HotKey",
                    new XElement("Modifiers", this.dataGridView1["组合键", rRow].Value),
                    new XElement("VirtualKey", this.dataGridView1["字母键", rRow].Value),
                    new XElement("Command", this.dataGridView1["命令名", rRow].Value),
                    new XElement("Remark", this.dataGridView1["备注", rRow].Value));
                xml.Add(xeAdd);
            }
            // Overwrites the file in place; the main side sees the change only after
            // keysFile.reload is called.
            xml.Save(this._xmlFile);
        }

        private Keys GetModifierKeys(string modifier)
        {
            int mod = Convert.ToInt32(modifier);
            return GetModifierKeys(mod);
        }

        private Keys GetModifierKeys(int modifier)
        {
            // The result is also left in the _key field; only Control, Shift and Alt are mapped,
            // other modifier bits are ignored.
            this._key = Keys.None;
            KeyModifier mod = (KeyModifier)modifier;
            if ((mod & KeyModifier.MOD_CONTROL) == KeyModifier.MOD_CONTROL)
                _key |= Keys.Control;
            if ((mod & KeyModifier.MOD_SHIFT) == KeyModifier.MOD_SHIFT)
                _key |= Keys.Shift;
            if ((mod & KeyModifier.MOD_ALT) == KeyModifier.MOD_ALT)
                _key |= Keys.Alt;
            return _key;
        }

        private bool FindDuplicates(int comboKey,int keyCode)
        {
            IEnumerable<DataGridViewRow> dataRows = dataGridView1.Rows.Cast<DataGridViewRow>();
            bool isDuplicates = false;
            // Compares the hidden modifier and key columns of every row, including the row being
            // edited, so capturing the combination that row already holds is reported as a
            // duplicate. Empty cells convert to 0.
            int duplicateRows = dataRows.Where(dataRow => Convert.ToInt32(dataRow.Cells["组合键"].Value) == comboKey && Convert.ToInt32(dataRow.Cells["字母键"].Value) == keyCode).Count();
            if (duplicateRows > 0)
                isDuplicates = true;
            return isDuplicates;
        }

        /// <summary>
        /// 记录虚拟键码列表,每次keydown增加一个虚拟键码，keyup移除一个键码
        /// 组合快捷键要keyup之后才能发到列表。
        /// </summary>
        /// <param name="lParam"></param>
        /// <param name="vkList"></param>
        /// <returns></returns>
        private int GetVkcode(IntPtr lParam, ref List<int> vkList)
        {
            // A code is added once, so the repeated key-downs of a held key leave it in the list.
            int vkCode = ((KeyboardHookStruct)Marshal.PtrToStructure(lParam, typeof(KeyboardHookStruct))).vkCode;
            if (!vkList.Contains(vkCode))
                vkList.Add(vkCode);
            return vkCode;
        }

        private string GetModifierString(string modifier)
        {
            string modifierString = "";
            // Each set bit appends a leading comma and a name, and the first comma is cut off;
            // e.g. Control and Shift give ",Control,Shift" then "Control,Shift"; no bits give "".
            KeyModifier mod = (KeyModifier)Convert.ToInt32(modifier);
            if ((mod & KeyModifier.MOD_CONTROL) == KeyModifier.MOD_CONTROL)
                modifierString += ",Control";
            if ((mod & KeyModifier.MOD_SHIFT) == KeyModifier.MOD_SHIFT)
                modifierString += ",Shift";
            if ((mod & KeyModifier.MOD_ALT) == KeyModifier.MOD_ALT)
                modifierString += ",Alt";
            if ((mod & KeyModifier.MOD_WIN) == KeyModifier.MOD_WIN)
                modifierString += ",Win";
            if ((mod & KeyModifier.MOD_CONTEXT) == KeyModifier.MOD_CONTEXT)
                modifierString += ",Context";
            if (modifierString.Length > 0) modifierString = modifierString.Substring(1);
            return modifierString;
        }

        private string GetModifierString(int modifier)
        {
            return GetModifierString(modifier.ToString());
        }

        private void DelRows(object sender, EventArgs e)
        {
            foreach (DataGridViewRow row in dataGridView1.SelectedRows)
            {
                // The trailing new-entry row cannot be removed and is skipped.
                if (!row.IsNewRow) dataGridView1.Rows.RemoveAt(row.Index);
            }
        }

        // 增加行
        private void AddRow(object sender, EventArgs e)
        {
            // Inserts after the current row, e.g. current cell on row 2 puts the new row at index
            // 3, or at the end when no cell is current.
            int index = dataGridView1.CurrentCell == null ? dataGridView1.Rows.Count : dataGridView1.CurrentCell.RowIndex + 1;
            dataGridView1.Rows.Insert(index, "");
        }

        /// <summary>
        /// 取消安装钩子，还原主界面设置
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cancel_Click(object sender, EventArgs e)
        {
            // The dialog's checkbox decides the final on or off state of the main hotkeys,
            // whichever way the form is left.
            if (hotKeyON.Checked)
            {
                Main.keysOn();
            }
            else
            {
                Main.keysOff();
            }
            Main.keysFile.reload();
            uninstall();
        }

        /// <summary>
        /// 确定后关闭，写入配置文件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void okButton(object sender, EventArgs e)
        {
            if (hotKeyON.Checked)
            {
                Main.keysOn();
            }
            else
            {
                Main.keysOff();
            }
            // Written before reload so the main side reloads the new file.
            WriteXml();
            Main.keysFile.reload();
            uninstall();
        }

        /// <summary>
        /// 关闭窗口后卸下钩子，还原主界面设置
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EditKeForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Also runs when the form is closed from the title bar, so the hook is removed and the
            // main state restored then as well.
            if (hotKeyON.Checked)
            {
                Main.keysOn();
            }
            else
            {
                Main.keysOff();
            }
            Main.keysFile.reload();
            uninstall();
        }

        /// <summary>
        /// 判断鼠标是否在datagridview的第一列按下
        /// 鼠标按下的情况下，判定有ctrl shift win laltdown情况下按下的鼠标按键
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void dataGridView1_CellMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            isFirstKeyUp = false;
            // Column 0 is read-only so keys pressed while capturing are not typed into the cell;
            // other columns stay editable.
            if (e.ColumnIndex == 0)
                dataGridView1.ReadOnly = true;
            else
                dataGridView1.ReadOnly = false;
            if (e.ColumnIndex == 0)
            {
                int keycode = -1;
                switch (e.Button)
                {
                    case MouseButtons.Left:
                        keycode = (int)Keys.LButton;
                        break;
                    case MouseButtons.None:
                        keycode = (int)Keys.Cancel;
                        break;
                    case MouseButtons.Right:
                        keycode = (int)Keys.RButton;
                        break;
                    case MouseButtons.Middle:
                        keycode = (int)Keys.MButton;
                        break;
                    case MouseButtons.XButton1:
                        keycode = (int)Keys.XButton1;
                        break;
                    case MouseButtons.XButton2:
                        keycode = (int)Keys.XButton2;
                        break;
                    default:
                        keycode = -1;
                        break;
                }
                // A mouse button is only captured with a modifier held, so a plain click just
                // selects the cell.
                int modifier = (int)HookProcedures.GetKeyModifiers();
                if (modifier == 0) return;
                if (keycode == -1) return;
                _mouseClicked = true;
                // Duplicates leave the row unchanged and only show a message.
                if (FindDuplicates(modifier, keycode))
                {
                    MessageBox.Show("有重复定义热键");
                    return;
                }
                else
                {
                    dataGridView1["组合键", e.RowIndex].Value = modifier;
                    dataGridView1["字母键", e.RowIndex].Value = keycode;
                    // The display text is built from the same modifier value stored in the hidden
                    // column, e.g. "Control+LButton".
                    dataGridView1.CurrentCell.Value = this.GetModifierString(modifier) + "+" + ((HotKeys)keycode).ToString();
                }
            }
        }

        /// <summary>
        /// dattagridview中进入快捷键录入模式后安装的键盘钩子
        /// </summary>
        /// <param name="code"></param>
        /// <param name="wParam"></param>
        /// <param name="lParam"></param>
        /// <returns></returns>
        private int HotKeyDefineProc(int code, IntPtr wParam, IntPtr lParam)
        {
            // Calls are forwarded with the hook handle kept by Main.kbdHook rather than this
            // form's own handle.
            IntPtr hhk = Main.kbdHook.m_hHook;
            // A negative code must be passed on unprocessed; keys before the form is shown are
            // also passed on.
            if (code < 0 || !IsLoaded)  //  do not process the message 
                return WindowsHook.CallNextHookEx(hhk, code, wParam, lParam);
            else
            {
                // Held keys repeat key-down messages, but GetVkcode adds each code only once.
                if ((int)wParam == WM_KEYDOWN || (int)wParam == WM_SYSKEYDOWN)
                {
                    isFirstKeyUp = true;
                    GetVkcode(lParam, ref _keydownLst);
                }
                if ((int)wParam == WM_KEYUP || (int)wParam == WM_SYSKEYUP)
                {
                    // Released keys accumulate in _keyupLst until every pressed key is up; e.g.
                    // Ctrl down, K down, K up, Ctrl up gives K then LControl in the list when
                    // _keydownLst empties.
                    int vkCode = GetVkcode(lParam, ref _keyupLst);
                    if (_keydownLst.Contains(vkCode))
                    {
                        _keydownLst.Remove(vkCode);
                    }
                    if (_keydownLst.Count() == 0)
                    {
                        DataGridViewCell cell = dataGridView1.CurrentCell;

                        // Outside column 0 keys are left for normal cell editing, and the grid is
                        // made writable again. An empty grid has no current cell to capture into.
                        if (cell == null || cell.ColumnIndex != 0)
                        {
                            isFirstKeyUp = true;
                            _keyupLst.Clear();
                            dataGridView1.ReadOnly = false;
                            return WindowsHook.CallNextHookEx(hhk, code, wParam, lParam);
                        }
                        int iRowIndex = cell.RowIndex;
                        dataGridView1.ReadOnly = true;
                        isFirstKeyUp = false;
                        HotKeys hKeys = HotKeys.None;
                        // Left and right variants of Control, Shift, Alt (menu) and Win fold into
                        // one modifier flag each; any other code is OR-ed in as the key. The
                        // comparison uses the enum's integer value.
                        foreach (int lKeyUp in _keyupLst)
                        {
                            if (lKeyUp == HotKeys.Lcontrol.GetHashCode())
                                hKeys |= HotKeys.Control;
                            else if (lKeyUp == HotKeys.Rcontrol.GetHashCode())
                                hKeys |= HotKeys.Control;
                            else if (lKeyUp == HotKeys.LShift.GetHashCode())
                                hKeys |= HotKeys.Shift;
                            else if (lKeyUp == HotKeys.RShift.GetHashCode())
                                hKeys |= HotKeys.Shift;
                            else if (lKeyUp == HotKeys.LWin.GetHashCode())
                                hKeys |= HotKeys.Lwin;
                            else if (lKeyUp == HotKeys.Rwin.GetHashCode())
                                hKeys |= HotKeys.Lwin;
                            else if (lKeyUp == HotKeys.Lmenu.GetHashCode())
                                hKeys |= HotKeys.Alt;
                            else if (lKeyUp == HotKeys.Rmenu.GetHashCode())
                                hKeys |= HotKeys.Alt;
                            else
                                hKeys = hKeys | (HotKeys)lKeyUp;
                        }
                        HotKeyKeyEventArgs hke = new HotKeyKeyEventArgs(hKeys, Keys.None);
                        // Cleared before any return below, so each capture starts empty even when
                        // it is rejected.
                        _keyupLst.Clear();
                        if (hke.Modifiers == HotKeys.None)
                        {
                            // A capture of modifiers alone has no key code and is ignored.
                            if (hke.KeyCode == HotKeys.None) return WindowsHook.CallNextHookEx(hhk, code, wParam, lParam);
                            if (FindDuplicates(0, (int)hke.KeyCode))
                            {
                                MessageBox.Show("有重复定义热键");
                                return WindowsHook.CallNextHookEx(hhk, code, wParam, lParam);
                            }
                            cell.Value = hke.KeyCode.ToString();

                            // A plain key is stored with modifier 0, which FindDuplicates also
                            // checked above.
                            dataGridView1["组合键", iRowIndex].Value = 0;
                            dataGridView1["字母键", iRowIndex].Value = (int)hke.KeyCode;
                            // Refreshes the remaining cells of the row so the hidden values and
                            // neighbours are redrawn.
                            for (int j = 1; j < dataGridView1.ColumnCount; j++)
                            {
                                dataGridView1.UpdateCellValue(j, iRowIndex);
                            }
                        }
                        else
                        {
                            if (hke.KeyCode == HotKeys.None) return WindowsHook.CallNextHookEx(hhk, code, wParam, lParam);
                            // Modifier bits are shifted back down 16 places to the form readXml
                            // reads from the file, so stored values round-trip; e.g. 0x20000 is
                            // stored as 2.
                            if (FindDuplicates((int)hke.Modifiers >> 16, (int)hke.KeyCode))
                            {
                                MessageBox.Show("有重复定义热键");
                                return WindowsHook.CallNextHookEx(hhk, code, wParam, lParam);
                            }
                            cell.Value = hke.Modifiers.ToString() + "+" + hke.KeyCode.ToString();

                            dataGridView1["组合键", iRowIndex].Value = (int)hke.Modifiers >> 16;
                            dataGridView1["字母键", iRowIndex].Value = (int)hke.KeyCode;
                            for (int j = 1; j < dataGridView1.ColumnCount; j++)
                            {
                                dataGridView1.UpdateCellValue(j, iRowIndex);
                            }
                        }
                        isFirstKeyUp = false;
                    }
                }
                return WindowsHook.CallNextHookEx(hhk, code, wParam, lParam);
            }
        }

        /// <summary>
        /// 校订时如果命令名为小写字母则会自动转换为大写
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void dataGridView1_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            // Only the command column is uppercased; a cleared cell stays null through the
            // null-conditional call.
            if (e.ColumnIndex == 1)
            {
                ((DataGridView)sender).Rows[e.RowIndex].Cells[e.ColumnIndex].Value = ((string)((DataGridView)sender).Rows[e.RowIndex].Cells[e.ColumnIndex].Value)?.ToUpper();
            }
        }

        /// <summary>
        /// 窗口显示后注册表格事件，同步热键开关状态并安装钩子
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EditKeForm_Shown(object sender, EventArgs e)
        {
            // These handlers are attached only once the form is shown, so rows added by readXml in
            // the constructor raise no edit or click events.
            this.dataGridView1.CellEndEdit += new DataGridViewCellEventHandler(this.dataGridView1_CellEndEdit);
            this.dataGridView1.CellMouseClick += new DataGridViewCellMouseEventHandler(this.dataGridView1_CellMouseClick);
            // Starts on column 1 so no key capture is active until the user selects column 0.
            if (this.dataGridView1.Rows.Count > 0) this.dataGridView1.CurrentCell = this.dataGridView1.Rows[0].Cells[1];
            if (AppRegistry.KeysIsOn) hotKeyON.Checked = true; else hotKeyON.Checked = false;
            // The hook goes in before IsLoaded is set, so keys are processed only after both
            // steps.
            install();
            IsLoaded = true;
        }

        /// <summary>
        /// 使datagridview表格的一个列排序后，指定DataTable的默认视图的Sort属性，使其排序。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void dataGridView1_Sorted(object sender, EventArgs e)
        {
            // The grid column name matches a DataTable column, so "name asc" or "name desc" is a
            // valid DataView sort expression.
            string strSort = dataGridView1.SortedColumn.Name;
            DataView dv = _dataTable.DefaultView;
            SortOrder order = dataGridView1.SortOrder;
            if (order == SortOrder.Ascending) strSort += " asc";
            else strSort += " desc";
            dv.Sort = strSort;
            // ToTable gives a new table in sorted order, replacing _dataTable.
            _dataTable = dv.ToTable();
            foreach (DataGridViewColumn dgvColu in dataGridView1.Columns)
            {
                dgvColu.SortMode = DataGridViewColumnSortMode.Automatic;
            }
        }

        /// <summary>
        /// 实现用户单击列头时进行的自定义排序。
        /// 确定用户单击的是哪一列，对从DataGridView控件表示的数据创建默认视图，应用用户单击的列作为Sort属性，
        /// 然后将已排序的DataView分配给DataSource属性以在控件中显示DataView。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void dataGridView1_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            string strSort = dataGridView1.Columns[e.ColumnIndex].Name;
            DataView dv = _dataTable.DefaultView;

            // Flips the current direction: Ascending becomes Descending, anything else, including
            // no sort yet, becomes Ascending.
            SortOrder order = this.dataGridView1.SortOrder;
            ListSortDirection orderType;
            if (order == SortOrder.Ascending)
            {
                strSort += " desc";
                orderType = ListSortDirection.Descending;
            }
            else
            {
                strSort += " asc";
                orderType = ListSortDirection.Ascending;
            }
            // Sorting the grid raises Sorted, which also re-sorts _dataTable with the grid's new
            // order.
            dataGridView1.Sort(dataGridView1.Columns[e.ColumnIndex], orderType);
            dv.Sort = strSort;
            _dataTable = dv.ToTable();
            // The sorted copy then becomes the grid's data source.
            dataGridView1.DataSource = _dataTable;
        }
        #region windows

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The hook is removed first so Windows stops calling into the form once it is being
            // disposed.
            this.uninstall();
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
                this._dataTable.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。

        /// </summary>
        void InitializeComponent()
        {
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            this.delRow = new System.Windows.Forms.Button();
            this.hotKeyON = new System.Windows.Forms.CheckBox();
            this.ok = new System.Windows.Forms.Button();
            this.cancel = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.SuspendLayout();
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Location = new System.Drawing.Point(2, 2);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.RowHeadersWidth = 25;
            this.dataGridView1.RowTemplate.Height = 23;
            this.dataGridView1.Size = new System.Drawing.Size(340, 335);
            this.dataGridView1.TabIndex = 0;
            this.dataGridView1.Sorted += new System.EventHandler(this.dataGridView1_Sorted);
            // 
            // delRow
            // 
            this.delRow.Location = new System.Drawing.Point(71, 348);
            this.delRow.Name = "delRow";
            this.delRow.Size = new System.Drawing.Size(57, 23);
            this.delRow.TabIndex = 1;
            this.delRow.Text = "删除行";
            this.delRow.UseVisualStyleBackColor = true;
            this.delRow.Click += new System.EventHandler(this.DelRows);
            // 
            // hotKeyON
            // 
            this.hotKeyON.AutoSize = true;
            this.hotKeyON.Location = new System.Drawing.Point(142, 352);
            this.hotKeyON.Name = "hotKeyON";
            this.hotKeyON.Size = new System.Drawing.Size(72, 16);
            this.hotKeyON.TabIndex = 2;
            this.hotKeyON.Text = "开启热键";
            this.hotKeyON.UseVisualStyleBackColor = true;
            // 
            // ok
            // 
            this.ok.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.ok.Location = new System.Drawing.Point(224, 348);
            this.ok.Name = "ok";
            this.ok.Size = new System.Drawing.Size(50, 23);
            this.ok.TabIndex = 3;
            this.ok.Text = "确定";
            this.ok.UseVisualStyleBackColor = true;
            this.ok.Click += new System.EventHandler(this.okButton);
            // 
            // cancel
            // 
            this.cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancel.Location = new System.Drawing.Point(286, 348);
            this.cancel.Name = "cancel";
            this.cancel.Size = new System.Drawing.Size(50, 23);
            this.cancel.TabIndex = 4;
            this.cancel.Text = "取消";
            this.cancel.UseVisualStyleBackColor = true;
            this.cancel.Click += new System.EventHandler(this.cancel_Click);
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(5, 348);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(57, 23);
            this.button1.TabIndex = 5;
            this.button1.Text = "增加行";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.AddRow);
            // 
            // EditKeForm
            // 
            this.AcceptButton = this.ok;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.CancelButton = this.cancel;
            this.ClientSize = new System.Drawing.Size(342, 383);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.cancel);
            this.Controls.Add(this.ok);
            this.Controls.Add(this.hotKeyON);
            this.Controls.Add(this.delRow);
            this.Controls.Add(this.dataGridView1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EditKeForm";
            this.Text = "ArchiTools-热键编辑";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.EditKeForm_FormClosed);
            this.Shown += new System.EventHandler(this.EditKeForm_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        #region Windows构件
        internal System.Windows.Forms.DataGridView dataGridView1;
        private System.Windows.Forms.Button delRow;
        private System.Windows.Forms.CheckBox hotKeyON;
        private System.Windows.Forms.Button ok;
        private System.Windows.Forms.Button cancel;
        private System.Windows.Forms.Button button1;
        #endregion
    }
}
