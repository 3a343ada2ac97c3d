/*
 * xUnit tests that drive the editing dialog and the global hotkeys by feeding made-up key messages
 * straight into WindowsHook.Filter, which runs the installed hook chain. Each test gets a fresh
 * temporary file with two entries, the switch turned off and Console output captured, because sent
 * commands are written there. Dispose restores the console, removes the hook, puts back the user's
 * switch and deletes the file. Message boxes raised during an action are closed by a timer and
 * counted.
 */
namespace HotKeys.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using System.Xml.Linq;
    using FenlazaCommonLib;
    using Xunit;

    /// <summary>
    /// 热键编辑对话框与全局热键的测试：按键经键盘钩子替身的消息筛选器送入
    /// </summary>
    public class EditKeFormTests : IDisposable
    {
        const int WM_KEYDOWN = 0x0100;
        const int WM_KEYUP = 0x0101;
        private readonly string _file = Path.GetTempFileName();
        /// <summary>
        /// Read before the constructor overwrites it, so that Dispose can put it back.
        /// </summary>
        private readonly bool _keysWereOn = AppRegistry.KeysIsOn;
        private readonly StringWriter _out = new StringWriter();
        private readonly TextWriter _console = Console.Out;
        private EditKeForm _form;
        private int _messageBoxes;

        public EditKeFormTests()
        {
            // Row 0 is Control (2) with A (65) and row 1 is F5 (116) with no modifier. The tests
            // rely on this order and on these values.
            File.WriteAllText(this._file, "<HotKeys>"
                + "<HotKey><Modifiers>2</Modifiers><VirtualKey>65</VirtualKey><Command>SELECTALL</Command><Remark>all</Remark></HotKey>"
                + "<HotKey><Modifiers>0</Modifiers><VirtualKey>116</VirtualKey><Command>REGEN</Command><Remark>redraw</Remark></HotKey>"
                + "</HotKeys>");
            AppRegistry.keysFileName = this._file;
            AppRegistry.KeysIsOn = false;
            // The table is static, so without this it would still hold whatever was loaded
            // earlier.
            Main.keysFile.reload();
            // CommandReceiver writes each sent command as a line to Console.Out, so the assertions
            // read them from here.
            Console.SetOut(this._out);
        }

        public void Dispose()
        {
            Console.SetOut(this._console);
            if (this._form != null) this._form.Dispose();
            // Runs even when the test never installed a hook, so no hook outlives a test through
            // the static Main.kbdHook.
            Main.keysOff();
            AppRegistry.KeysIsOn = this._keysWereOn;
            File.Delete(this._file);
        }

        private DataGridView Grid => this._form.Dv;

        private void Open()
        {
            this._form = new EditKeForm();
            this._form.Show();
            Application.DoEvents();
        }

        /// <summary>
        /// Buttons are looked up by control name.
        /// </summary>
        private void Click(string button) => ((Button)this._form.Controls[button]).PerformClick();

        private bool Key(int msg, Keys key)
        {
            // The key code travels in wParam as in a WinForms key message. lParam is unused,
            // because the filter builds its own hook data.
            Message m = Message.Create(IntPtr.Zero, msg, (IntPtr)(int)key, IntPtr.Zero);
            // The call runs the hook chain synchronously. True means a hook swallowed the message.
            return WindowsHook.Filter.PreFilterMessage(ref m);
        }

        /// <summary>
        /// 执行操作，其间出现的消息框由计时器关闭并计数
        /// </summary>
        private void ClosingMessageBoxes(Action action)
        {
            using (Timer closer = new Timer { Interval = 50 })
            {
                // Any open form other than the dialog is taken for a message box. The timer ticks
                // only while a message loop runs, for example inside a modal box.
                closer.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f != this._form).ToList().ForEach(box => { this._messageBoxes++; box.Close(); });
                closer.Start();
                action();
            }
        }

        /// <summary>
        /// 依次按下各键，再倒序松开
        /// </summary>
        private void Press(params Keys[] keys) => this.ClosingMessageBoxes(() =>
        {
            foreach (Keys key in keys) this.Key(WM_KEYDOWN, key);
            // Releasing in reverse keeps the modifiers held until the main key is up.
            foreach (Keys key in keys.Reverse()) this.Key(WM_KEYUP, key);
        });

        private void MouseClick(int row, MouseButtons button)
        {
            this.Grid.CurrentCell = this.Grid[0, row];
            // OnCellMouseClick is not public, so reflection raises the grid's cell click directly,
            // with a point inside the cell.
            typeof(DataGridView).GetMethod("OnCellMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(this.Grid, new object[] { new DataGridViewCellMouseEventArgs(0, row, 5, 5, new MouseEventArgs(button, 1, 5, 5, 0)) });
        }

        /// <summary>
        /// The five columns are key text, command, remark, modifiers and virtual key.
        /// </summary>
        private object[] Row(int row) => Enumerable.Range(0, 5).Select(c => this.Grid[c, row].Value).ToArray();

        [Fact]
        public void OpenListsTheHotkeysAndTheSwitch()
        {
            AppRegistry.KeysIsOn = true;
            this.Open();
            // Loaded rows hold the numbers as short, while rows written by capture hold int.
            // Assert.Equal on object arrays compares type as well as value.
            Assert.Equal(new object[] { "Control+A", "SELECTALL", "all", (short)2, (short)65 }, this.Row(0));
            Assert.Equal(new object[] { "F5", "REGEN", "redraw", (short)0, (short)116 }, this.Row(1));
            Assert.True(((CheckBox)this._form.Controls["hotKeyON"]).Checked);
        }

        [Fact]
        public void KeyboardCaptureWritesCombinationsAndRefusesDuplicates()
        {
            this.Open();
            // Keys are captured only while the current cell is in column 0.
            this.Grid.CurrentCell = this.Grid[0, 1];
            this.Press(Keys.ControlKey, Keys.ShiftKey, Keys.B);
            // Control (2) plus Shift (4) gives modifiers 6, and B is 66.
            Assert.Equal(new object[] { "Control, Shift+B", "REGEN", "redraw", 6, 66 }, this.Row(1));
            this.Press(Keys.F6);
            Assert.Equal(new object[] { "F6", "REGEN", "redraw", 0, 117 }, this.Row(1));
            // Control+A is held by row 0
            this.Press(Keys.ControlKey, Keys.A);
            // Control+A already belongs to row 0, so it raises one message box and row 1 stays F6.
            Assert.Equal(1, this._messageBoxes);
            Assert.Equal(new object[] { "F6", "REGEN", "redraw", 0, 117 }, this.Row(1));
            // In the other columns keys are not captured and not swallowed
            this.Grid.CurrentCell = this.Grid[1, 1];
            this.Key(WM_KEYDOWN, Keys.X);
            // False means the filter let the key through.
            Assert.False(this.Key(WM_KEYUP, Keys.X));
            Assert.False(this.Grid.ReadOnly);
            Assert.Equal("F6", this.Grid[0, 1].Value);
            // Keys typed there are not carried into the next capture
            this.Grid.CurrentCell = this.Grid[0, 1];
            this.Press(Keys.F7);
            Assert.Equal("F7", this.Grid[0, 1].Value);
            // A held key's repeated key-downs keep it held, and a Win key is a modifier
            this.Key(WM_KEYDOWN, Keys.ControlKey);
            this.Press(Keys.ControlKey, Keys.D);
            Assert.Equal("Control+D", this.Grid[0, 1].Value);
            this.Press(Keys.LWin, Keys.E);
            // The left Win key gives modifier 8 (MOD_WIN), and E is 69.
            Assert.Equal(new object[] { "Lwin+E", "REGEN", "redraw", 8, 69 }, this.Row(1));
        }

        [Fact]
        public void MouseCaptureNeedsAModifierAndRefusesDuplicates()
        {
            this.Open();
            this.MouseClick(1, MouseButtons.Left);
            // Without a held modifier the click is not captured.
            Assert.Equal("F5", this.Grid[0, 1].Value);
            this.Key(WM_KEYDOWN, Keys.ControlKey);
            this.MouseClick(1, MouseButtons.Left);
            // LButton is virtual key 1, with Control as modifier 2.
            Assert.Equal(new object[] { "Control+LButton", "REGEN", "redraw", 2, 1 }, this.Row(1));
            this.ClosingMessageBoxes(() => this.MouseClick(0, MouseButtons.Left));
            // Control is still held for the click on row 0, so that click also means
            // Control+LButton, which row 1 now holds, and it is refused with one box.
            this.Key(WM_KEYUP, Keys.ControlKey);
            Assert.Equal(1, this._messageBoxes);
            Assert.Equal("Control+A", this.Grid[0, 0].Value);
        }

        [Fact]
        public void CommandsAreKeptUpperCaseAndRemarksAsTyped()
        {
            this.Open();
            foreach (int column in new[] { 1, 2 })
            {
                this.Grid.CurrentCell = this.Grid[column, 0];
                this.Grid.BeginEdit(false);
                this.Grid.EditingControl.Text = "Copy it";
                // Editing through the editing control goes through the grid's commit path, as
                // typing would.
                this.Grid.EndEdit();
            }
            Assert.Equal("COPY IT", this.Grid[1, 0].Value);
            Assert.Equal("Copy it", this.Grid[2, 0].Value);
        }

        [Fact]
        public void AddAndDeleteRows()
        {
            this.Open();
            this.Grid.CurrentCell = this.Grid[1, 0];
            // With the current cell in row 0, button1 inserts an empty row after it, which moves
            // F5 to row 2.
            this.Click("button1");
            Assert.Equal(3, this.Grid.Rows.Count);
            Assert.Equal("F5", this.Grid[0, 2].Value);
            Assert.True(string.IsNullOrEmpty((string)this.Grid[0, 1].Value));
            this.Grid.ClearSelection();
            this.Grid.Rows[0].Selected = true;
            this.Click("delRow");
            Assert.Equal(2, this.Grid.Rows.Count);
            Assert.Equal("F5", this.Grid[0, 1].Value);
            // With every row deleted there is no current cell to capture into
            foreach (DataGridViewRow row in this.Grid.Rows) row.Selected = true;
            this.Click("delRow");
            Assert.Equal(0, this.Grid.Rows.Count);
            // Must not throw on an empty grid.
            this.Press(Keys.A);
        }

        [Fact]
        public void SortingTheGridSortsDt()
        {
            this.Open();
            this.Grid.Sort(this.Grid.Columns[0], System.ComponentModel.ListSortDirection.Descending);
            Assert.Equal("F5", this.Grid[0, 0].Value);
            // Dt's own row order follows the grid sort, as well as the displayed order.
            Assert.Equal(new[] { "F5", "Control+A" }, this._form.Dt.Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]));
        }

        [Fact]
        public void OkSavesTheGridAndSwitchesTheHotkeysOn()
        {
            this.Open();
            // An element the grid does not hold is added to the file after loading, to check that
            // saving keeps it.
            File.WriteAllText(this._file, File.ReadAllText(this._file).Replace("</HotKeys>", "<Other>kept</Other></HotKeys>"));
            this.Grid.CurrentCell = this.Grid[0, 1];
            this.Press(Keys.F6);
            // The assertion below shows that this empty row is not saved.
            this.Click("button1");
            ((CheckBox)this._form.Controls["hotKeyON"]).Checked = true;
            this.Click("ok");
            XElement xml = XElement.Load(this._file);
            Assert.Equal("kept", (string)xml.Element("Other"));
            Assert.Equal(new[] { "SELECTALL:2:65", "REGEN:0:117" },
                xml.Elements("HotKey").Select(h => h.Element("Command").Value + ":" + h.Element("Modifiers").Value + ":" + h.Element("VirtualKey").Value));
            Assert.True(AppRegistry.KeysIsOn);
            // The saved set is the one used
            this.Grid.CurrentCell = this.Grid[1, 0];
            // F6 is now bound to REGEN, so the global hook swallows it. The current cell is in
            // column 1, so the dialog does not capture it.
            Assert.True(this.Key(WM_KEYDOWN, Keys.F6));
            this.Key(WM_KEYUP, Keys.F6);
            // F5 is no longer bound after saving.
            Assert.False(this.Key(WM_KEYDOWN, Keys.F5));
            this.Key(WM_KEYUP, Keys.F5);
            // Exactly one REGEN line was sent.
            Assert.Equal("REGEN" + Environment.NewLine, this._out.ToString());
        }

        [Fact]
        public void CancelAndCloseSwitchWithoutSaving()
        {
            Main.keysOn();
            string before = File.ReadAllText(this._file);
            this.Open();
            this.Grid.CurrentCell = this.Grid[0, 1];
            this.Press(Keys.F6);
            ((CheckBox)this._form.Controls["hotKeyON"]).Checked = false;
            this.Click("cancel");
            Assert.False(AppRegistry.KeysIsOn);
            // Cancel applies the unchecked switch at once, and the zero handle shows that the hook
            // was removed.
            Assert.Equal(IntPtr.Zero, Main.kbdHook.m_hHook);
            ((CheckBox)this._form.Controls["hotKeyON"]).Checked = true;
            this._form.Close();
            // Closing the form also applies the switch.
            Assert.True(AppRegistry.KeysIsOn);
            // Neither cancel nor close wrote the F6 change to the file.
            Assert.Equal(before, File.ReadAllText(this._file));
        }

        [Fact]
        public void GlobalHotkeysSendTheirCommandOnlyWhileOn()
        {
            Main.keysOn();
            this.Press(Keys.ControlKey, Keys.A);
            // A alone is not bound and sends nothing, and after keysOff even Control+A sends
            // nothing.
            this.Press(Keys.A);
            Main.keysOff();
            this.Press(Keys.ControlKey, Keys.A);
            Assert.Equal("SELECTALL" + Environment.NewLine, this._out.ToString());
        }

        [Fact]
        public void HotKeyKeyEventArgsSplitsKeysAndReadsHeldModifiers()
        {
            // Built from key data, the args split the modifiers from the key code.
            HotKeyKeyEventArgs split = new HotKeyKeyEventArgs(HotKeys.Control | HotKeys.Shift | HotKeys.F5, Keys.None);
            Assert.Equal(HotKeys.Control | HotKeys.Shift, split.Modifiers);
            Assert.Equal(HotKeys.F5, split.KeyCode);
            Assert.Equal(116, split.KeyValue);
            Assert.True(split.Control && split.Shift && !split.Alt);
            IntPtr lParam = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(KeyboardHookStruct)));
            Marshal.StructureToPtr(new KeyboardHookStruct { vkCode = (int)Keys.F5 }, lParam, false);
            // Alt is held by a system key-down until after the args are built from the hook data,
            // so Modifiers reads it as held.
            this.Key(0x0104, Keys.Menu);
            HotKeyKeyEventArgs held = new HotKeyKeyEventArgs((IntPtr)WM_KEYDOWN, lParam, Keys.None);
            this.Key(0x0105, Keys.Menu);
            Marshal.FreeHGlobal(lParam);
            Assert.Equal(HotKeys.Alt, held.Modifiers);
            Assert.Equal(HotKeys.F5, held.KeyCode);
            // KeyCode comes from vkCode in lParam, and the modifiers come from the keys held at
            // construction.
            Assert.Equal(HotKeys.Alt | HotKeys.F5, held.KeyData);
        }
    }
}
