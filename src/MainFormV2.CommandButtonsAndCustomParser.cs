/*
 * Builds the modal editor for the serial page's command buttons, runs an automated self-test over
 * that editor, and stores, loads and switches the imported custom telemetry parser. In the editor,
 * each grid row's Tag keeps the command definition it came from, so its Id and custom/built-in
 * kind survive edits; the cells hold the edited name, payload and Use check. Only the save button
 * writes a configuration, through ValidateCommandButtons and SaveConfiguredCommandButtons. Parser
 * state lives in importedTelemetryJson, importedTelemetryProfile and savedParserMode, and
 * ProtocolProfile.Custom is set from them whenever a mode is loaded or chosen.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.IO.Compression;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Builds a new editor dialog over a clone of configuredCommandButtons, so edits made in it
        /// touch no stored configuration until the save button is pressed. The caller owns the
        /// returned form and must dispose it.
        /// </summary>
        private Form CreateCommandButtonEditor()
        {
            StationForm dialog = new StationForm
            {
                Text = "发送命令按钮设置",
                StartPosition = FormStartPosition.CenterParent,
                Size = new Size(1140, 780),
                MinimumSize = new Size(980, 650),
                Font = new Font("Microsoft YaHei UI", 11F)
            };
            StationSelectionGrid grid = new StationSelectionGrid
            {
                NameEnterToPayload = true,
                Name = "CommandButtonDefinitions",
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersHeight = 44;
            grid.Columns.Add("Name", "按钮名");
            grid.Columns.Add("Payload", "发送内容 / 内置操作");
            grid.Columns.Add("Kind", "类型");
            // Fills the grid from a list, tagging each row with its definition. Used for the first
            // load and for the restore-defaults action.
            Action<List<StationCommandDefinition>> populate = delegate(List<StationCommandDefinition> items)
            {
                grid.Rows.Clear();
                foreach (StationCommandDefinition item in items)
                {
                    // The first call runs before the Use column exists, so it adds rows without
                    // the Enabled value. Later calls pass Enabled ahead of the name, payload and
                    // kind text.
                    int row = grid.Columns.Contains("Use")
                        ? grid.Rows.Add(item.Enabled, item.Name, item.Payload, IsCustomCommand(item) ? "自定义发送" : "内置功能")
                        : grid.Rows.Add(item.Name, item.Payload, IsCustomCommand(item) ? "自定义发送" : "内置功能");
                    grid.Rows[row].Tag = item;
                }
            };
            // Runs before the Use column is added, which is why the Use cells are filled from each
            // row's Tag afterwards.
            populate(CloneCommandButtons(configuredCommandButtons));
            AddParameterSelectionColumn(grid, "显示");
            grid.Columns["Name"].ReadOnly = false;
            grid.Columns["Payload"].ReadOnly = false;
            grid.Columns["Name"].FillWeight = 140;
            grid.Columns["Payload"].FillWeight = 320;
            grid.Columns["Kind"].FillWeight = 90;

            // Makes Payload editable only for custom rows; a built-in row's payload names a
            // built-in action and is kept read-only. Must run again after any change to the rows.
            Action refresh = delegate
            {
                foreach (DataGridViewRow row in grid.Rows)
                    row.Cells["Payload"].ReadOnly = !IsCustomCommand((StationCommandDefinition)row.Tag);
            };
            foreach (DataGridViewRow row in grid.Rows)
                row.Cells["Use"].Value = ((StationCommandDefinition)row.Tag).Enabled;

            Label help = L("勾选决定显示数量；自定义按钮填写名称和单行内容。右键拖动批量勾选或取消；名称编辑后回车填写发送内容，保存不发送。",
                11F, MutedText);
            help.Dock = DockStyle.Fill;
            help.AutoSize = false;
            Label state = L("", 11F, MutedText);
            state.Dock = DockStyle.Fill;
            state.AutoSize = false;
            // Shows the number of checked rows, the row total and the custom count against the
            // limit of 15. Example: six checked built-ins among seven rows with one custom give
            // "显示 6 个按钮 / 共 7 项；自定义 1 / 15".
            Action count = delegate
            {
                state.Text = "显示 " + grid.Rows.Cast<DataGridViewRow>().Count(r => Convert.ToBoolean(r.Cells["Use"].Value ?? false)) +
                             " 个按钮 / 共 " + grid.Rows.Count + " 项；自定义 " +
                             grid.Rows.Cast<DataGridViewRow>().Count(r => r.Tag != null && IsCustomCommand((StationCommandDefinition)r.Tag)) + " / 15";
            };

            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            Button add = B("添加自定义按钮", delegate
            {
                // Commits any open cell edit first; if the grid refuses to end the edit, nothing
                // is added.
                if (!grid.EndEdit()) return;
                // Counted before the new row is created, so the 15th custom row can still be added
                // and a 16th attempt only posts the notice.
                if (grid.Rows.Cast<DataGridViewRow>().Count(r => IsCustomCommand((StationCommandDefinition)r.Tag)) >= 15)
                {
                    state.Text = "自定义按钮已达到 15 个上限。";
                    return;
                }
                // The Id is "custom:" followed by a new GUID in 32 hex digits without dashes,
                // giving each added button a fresh key even when names repeat.
                StationCommandDefinition item = new StationCommandDefinition
                {
                    Id = "custom:" + Guid.NewGuid().ToString("N"),
                    Name = "自定义按钮",
                    Payload = "",
                    Enabled = true
                };
                int row = grid.Rows.Add(true, item.Name, item.Payload, "自定义发送");
                grid.Rows[row].Tag = item;
                // Opens the new row's Name cell for editing straight away, so the user types a
                // name first and Enter moves on to the payload.
                grid.CurrentCell = grid.Rows[row].Cells["Name"];
                refresh();
                count();
                grid.Focus();
                grid.BeginEdit(true);
            });
            add.Name = "AddCustomCommand";
            add.Width = 205;
            Button remove = B("移除选中", delegate
            {
                if (grid.CurrentRow == null) return;
                DataGridViewRow row = grid.CurrentRow;
                // Custom rows are deleted outright; built-in rows are only unchecked, so the
                // factory buttons always stay in the list and can be shown again.
                if (IsCustomCommand((StationCommandDefinition)row.Tag)) grid.Rows.Remove(row);
                else row.Cells["Use"].Value = false;
                count();
            });
            remove.Width = 155;
            Button defaults = B("恢复默认", delegate
            {
                if (!grid.EndEdit()) return;
                // Defaults are factory buttons, not a custom button reset.
                // Preserve every user-authored name+payload pair.
                List<StationCommandDefinition> customs = grid.Rows.Cast<DataGridViewRow>()
                    .Where(r => IsCustomCommand((StationCommandDefinition)r.Tag))
                    .Select(r => new StationCommandDefinition
                    {
                        Id = ((StationCommandDefinition)r.Tag).Id,
                        Name = Convert.ToString(r.Cells["Name"].Value),
                        Payload = Convert.ToString(r.Cells["Payload"].Value),
                        Enabled = false
                    })
                    .ToList();
                // Factory rows come first, then the kept custom rows in their current order.
                List<StationCommandDefinition> items = DefaultCommandButtons();
                items.AddRange(customs);
                populate(items);
                refresh();
                count();
            });
            defaults.Width = 155;
            actions.Controls.Add(add);
            actions.Controls.Add(remove);
            actions.Controls.Add(defaults);

            FlowLayoutPanel okCancel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false
            };
            Button apply = B("保存设置", delegate
            {
                if (!grid.EndEdit()) return;
                // Saving is refused while a parameter send is running; the dialog stays open with
                // a notice and nothing is written.
                if (parameterSendBusy)
                {
                    state.Text = "参数发送中，请稍后保存。";
                    return;
                }
                // Builds fresh definitions from every row: the Id comes from the Tag, the name is
                // trimmed, the payload is kept as typed, and an empty Use cell counts as
                // unchecked.
                List<StationCommandDefinition> commands = grid.Rows.Cast<DataGridViewRow>()
                    .Select(row => new StationCommandDefinition
                    {
                        Id = ((StationCommandDefinition)row.Tag).Id,
                        Name = Convert.ToString(row.Cells["Name"].Value).Trim(),
                        Payload = Convert.ToString(row.Cells["Payload"].Value),
                        Enabled = Convert.ToBoolean(row.Cells["Use"].Value ?? false)
                    })
                    .ToList();
                // ValidateCommandButtons returns null when the list is acceptable and otherwise a
                // message, which is shown in orange while the dialog stays open.
                string validation = ValidateCommandButtons(commands);
                if (validation != null)
                {
                    state.Text = validation;
                    state.ForeColor = Color.OrangeRed;
                    return;
                }
                SaveConfiguredCommandButtons(commands);
                // Setting DialogResult closes the modal dialog. Saving only stores the list and
                // sends nothing over the serial line.
                dialog.DialogResult = DialogResult.OK;
            });
            apply.Name = "ApplyCommandButtons";
            apply.Width = 160;
            Button cancel = B("取消", delegate { dialog.DialogResult = DialogResult.Cancel; });
            cancel.Width = 140;
            okCancel.Controls.Add(apply);
            okCancel.Controls.Add(cancel);

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(18),
                ColumnCount = 1,
                RowCount = 5
            };
            // Row heights from top to bottom: help text, action buttons, the grid filling the
            // rest, the status line, then save and cancel.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            root.Controls.Add(help, 0, 0);
            root.Controls.Add(actions, 0, 1);
            root.Controls.Add(grid, 0, 2);
            root.Controls.Add(state, 0, 3);
            root.Controls.Add(okCancel, 0, 4);
            dialog.Controls.Add(root);
            // Hooked after the grid is filled, so the count refreshes whenever a check, name or
            // payload changes.
            grid.CellValueChanged += delegate { count(); };
            refresh();
            count();
            dialog.AcceptButton = apply;
            dialog.CancelButton = cancel;
            ApplyThemeToControl(dialog, lightThemeActive);
            return dialog;
        }

        /// <summary>
        /// Drives the editor through its features in the light and the dark theme, writes one
        /// "name=PASS" or "name=FAIL" line per check to validation.txt in the given directory, and
        /// returns true only if every check passed and no exception was thrown. The stored button
        /// configuration is put back at the end.
        /// </summary>
        internal bool CommandButtonsSelfTest(string directory)
        {
            Directory.CreateDirectory(directory);
            List<string> report = new List<string>();
            bool valid = true;
            Action<string, bool> check = delegate(string name, bool passed)
            {
                report.Add(name + "=" + (passed ? "PASS" : "FAIL"));
                valid &= passed;
            };
            List<StationCommandDefinition> original = CloneCommandButtons(configuredCommandButtons);
            int sends = 0;
            string payload = null;
            // Swaps serial sending for a counter that records the last payload and reports
            // success, so the button clicks below never reach a device. The finally block clears
            // it again.
            commandButtonTestSender = delegate(string value) { sends++; payload = value; return true; };
            try
            {
                ShowNeuralTestWindow(Handle, 4);
                ShowPage("串口通讯", true);
                WaitNavigationForSelfTest();
                foreach (bool dark in new[] { false, true })
                {
                    ApplyTheme(dark);
                    // Restore only the factory baseline and its normal saved settings.
                    SaveConfiguredCommandButtons(DefaultCommandButtons());
                    // Shown without a modal loop, with DoEvents letting the form lay out, so the
                    // test can click buttons and read cells directly.
                    using (Form dialog = CreateCommandButtonEditor())
                    {
                        dialog.Show(this);
                        Application.DoEvents();
                        DataGridView grid = AllControls(dialog).OfType<DataGridView>().Single();
                        // All rows are unchecked first so the two drags show one checking and one
                        // unchecking pass over rows 0 and 1.
                        foreach (DataGridViewRow row in grid.Rows)
                            row.Cells["Use"].Value = false;
                        ((StationSelectionGrid)grid).DragChecksForTest(0, 1);
                        check("rightDragChecksCommands_" + (dark ? "dark" : "light"),
                            Convert.ToBoolean(grid.Rows[0].Cells["Use"].Value) && Convert.ToBoolean(grid.Rows[1].Cells["Use"].Value));
                        ((StationSelectionGrid)grid).DragChecksForTest(0, 1);
                        check("rightDragUnchecksCommands_" + (dark ? "dark" : "light"),
                            !Convert.ToBoolean(grid.Rows[0].Cells["Use"].Value) && !Convert.ToBoolean(grid.Rows[1].Cells["Use"].Value));
                        AllControls(dialog).OfType<Button>().Single(b => b.Name == "AddCustomCommand").PerformClick();
                        check("newButtonEditsNameFirst_" + (dark ? "dark" : "light"), grid.CurrentCell.ColumnIndex == grid.Columns["Name"].Index && grid.IsCurrentCellInEditMode);
                        ((TextBox)grid.EditingControl).Text = "试验命令";
                        ((StationSelectionGrid)grid).SubmitSelectionKey(Keys.Return);
                        // Enter in the Name cell should move editing to the same row's Payload
                        // cell and keep the typed name.
                        check("nameEnterMovesToPayload_" + (dark ? "dark" : "light"), grid.CurrentCell.OwningColumn.Name == "Payload" && grid.IsCurrentCellInEditMode && Convert.ToString(grid.CurrentRow.Cells["Name"].Value) == "试验命令");
                        grid.EndEdit();
                        DataGridViewRow custom = grid.Rows[grid.Rows.Count - 1];
                        custom.Cells["Name"].Value = "试验命令";
                        custom.Cells["Payload"].Value = "SET DEMO=1.250";
                        CaptureValidationFrame(dialog, Path.Combine(directory, "command-editor-" + (dark ? "dark" : "light") + ".png"));
                        // Buttons sized to their caption should carry 10 pixels of padding on each
                        // side and be 32 pixels wider than the measured caption, within one pixel.
                        check("editorButtonsUseConsistentSpacing_" + (dark ? "dark" : "light"), AllControls(dialog).OfType<Button>().Where(ContentWidthButton).All(b =>
                            b.Padding.Left == 10 && b.Padding.Right == 10 && Math.Abs(b.Width - MeasureButtonCaption(b, b.Font).Width - 32) <= 1));
                        check("editorButtonsFit_" + (dark ? "dark" : "light"),
                            AllControls(dialog).OfType<Button>().All(b => CaptionFits(b) && b.Parent.ClientRectangle.Contains(b.Bounds)));
                        int baseline = sends;
                        AllControls(dialog).OfType<Button>().Single(b => b.Name == "ApplyCommandButtons").PerformClick();
                        // Saving must not add a send; the counter is compared with the value taken
                        // just before the click.
                        check("saveDoesNotSend_" + (dark ? "dark" : "light"), sends == baseline);
                        check("onlySelectedButtonShown_" + (dark ? "dark" : "light"), serialCommandButtons.Controls.Count == 1 && serialCommandButtons.Controls[0].Text == "试验命令");
                        ((Button)serialCommandButtons.Controls[0]).PerformClick();
                        check("clickSendsExactPayload_" + (dark ? "dark" : "light"), sends == baseline + 1 && payload == "SET DEMO=1.250");
                        string configured = SerializeCommandButtonConfiguration();
                        LoadCommandButtonConfiguration(configured);
                        // After serializing and reloading, the list should hold seven entries with
                        // only the custom one enabled, and its payload should equal the one just
                        // sent.
                        check("configurationRoundTrip_" + (dark ? "dark" : "light"), configuredCommandButtons.Count == 7 && configuredCommandButtons.Count(x => x.Enabled) == 1 && configuredCommandButtons.Last().Payload == payload);
                        CaptureValidationFrame(pages["串口通讯"], Path.Combine(directory, "configured-serial-" + (dark ? "dark" : "light") + ".png"));
                        dialog.Close();
                    }

                    // A second editor opened over the saved configuration checks that restoring
                    // defaults keeps the custom row's name and payload, unchecks it, and leaves
                    // six rows checked.
                    using (Form defaultsDialog = CreateCommandButtonEditor())
                    {
                        defaultsDialog.Show(this);
                        Application.DoEvents();
                        AllControls(defaultsDialog).OfType<Button>().Single(b => b.Text == "恢复默认").PerformClick();
                        DataGridViewRow[] customsAfterDefaults = AllControls(defaultsDialog).OfType<DataGridView>().Single()
                            .Rows.Cast<DataGridViewRow>()
                            .Where(r => IsCustomCommand((StationCommandDefinition)r.Tag))
                            .ToArray();
                        check("defaultsPreserveCustomNameAndPayload_" + (dark ? "dark" : "light"),
                            customsAfterDefaults.Length == 1 &&
                            Convert.ToString(customsAfterDefaults[0].Cells["Name"].Value) == "试验命令" &&
                            Convert.ToString(customsAfterDefaults[0].Cells["Payload"].Value) == "SET DEMO=1.250");
                        check("defaultsSelectOnlyBuiltins_" + (dark ? "dark" : "light"),
                            AllControls(defaultsDialog).OfType<DataGridView>().Single()
                                .Rows.Cast<DataGridViewRow>().Count(r => Convert.ToBoolean(r.Cells["Use"].Value)) == 6 &&
                            !Convert.ToBoolean(customsAfterDefaults[0].Cells["Use"].Value));
                        defaultsDialog.Close();
                    }

                    // Adding a row and closing the editor without saving must leave the serialized
                    // configuration unchanged.
                    string before = SerializeCommandButtonConfiguration();
                    using (Form cancelDialog = CreateCommandButtonEditor())
                    {
                        cancelDialog.Show(this);
                        Application.DoEvents();
                        AllControls(cancelDialog).OfType<Button>().Single(b => b.Name == "AddCustomCommand").PerformClick();
                        cancelDialog.Close();
                    }
                    check("cancelKeepsConfiguration_" + (dark ? "dark" : "light"), SerializeCommandButtonConfiguration() == before);
                }
                using (Form limitDialog = CreateCommandButtonEditor())
                {
                    limitDialog.Show(this);
                    Application.DoEvents();
                    DataGridView grid = AllControls(limitDialog).OfType<DataGridView>().Single();
                    Button add = AllControls(limitDialog).OfType<Button>().Single(b => b.Name == "AddCustomCommand");
                    // Twenty clicks must stop at exactly 15 custom rows, since each click beyond
                    // the limit only posts the notice.
                    for (int index = 0; index < 20; index++) add.PerformClick();
                    check("editorLimitsCustomButtonsTo15", grid.Rows.Cast<DataGridViewRow>().Count(r => IsCustomCommand((StationCommandDefinition)r.Tag)) == 15);
                    limitDialog.Close();
                }
                List<StationCommandDefinition> tooMany = DefaultCommandButtons();
                // Sixteen custom entries on top of the defaults must be rejected; removing the
                // last one leaves 15, which must pass.
                for (int index = 0; index < 16; index++)
                    tooMany.Add(new StationCommandDefinition { Id = "custom:" + index, Name = "测试", Payload = "GET", Enabled = true });
                check("validatorRejects16CustomButtons", ValidateCommandButtons(tooMany) != null);
                tooMany.RemoveAt(tooMany.Count - 1);
                check("validatorAccepts15CustomButtons", ValidateCommandButtons(tooMany) == null);
                check("rejectMultilinePayload", ValidateCommandButtons(new List<StationCommandDefinition>{
                    new StationCommandDefinition { Id = "custom:test", Name = "测试", Payload = "GET\r\nSET X=1", Enabled = true }}) != null);
                // Confirms the whole run left the serial port closed.
                check("noDeviceConnection", !serial.IsOpen);
            }
            catch (Exception exception)
            {
                valid = false;
                report.Add(exception.ToString());
            }
            finally
            {
                commandButtonTestSender = null;
                // Puts back the configuration cloned before the run, whatever the outcome.
                SaveConfiguredCommandButtons(original);
            }
            // Written as UTF-8 without a byte order mark.
            File.WriteAllLines(Path.Combine(directory, "validation.txt"), report, new UTF8Encoding(false));
            return valid;
        }
        /// <summary>
        /// Opens the editor modally; the form is disposed when the dialog closes, whether it was
        /// saved or cancelled.
        /// </summary>
        private void ShowCommandButtonEditor(object sender, EventArgs e)
        {
            using (Form dialog = CreateCommandButtonEditor())
                dialog.ShowDialog(this);
        }
        /// <summary>
        /// Stores the imported parser JSON as Base64 of its UTF-8 bytes; no import gives the
        /// encoding of an empty string.
        /// </summary>
        private string EncodeCustomParser()
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(importedTelemetryJson ?? ""));
        }
        /// <summary>
        /// Clears the imported parser first, so a value that fails to decode or parse leaves no
        /// profile behind.
        /// </summary>
        private void LoadCustomParser(string encoded)
        {
            importedTelemetryProfile = null;
            importedTelemetryJson = "";
            if (!string.IsNullOrEmpty(encoded))
            {
                try
                {
                    string json = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
                    CustomTelemetryProfile parsed = CustomTelemetryProfile.Parse(json);
                    importedTelemetryProfile = parsed;
                    importedTelemetryJson = json;
                }
                catch (Exception exception)
                {
                    // A bad stored value is only logged; loading goes on without a custom profile.
                    StationDiagnostics.RecordException("读取自定义解析模式", exception);
                }
            }
            // A saved custom mode with no usable profile falls back to the first built-in mode,
            // and ProtocolProfile.Custom is cleared in that case.
            if (savedParserMode == "custom" && importedTelemetryProfile == null) savedParserMode = "original";
            ProtocolProfile.Custom = savedParserMode == "custom" ? importedTelemetryProfile : null;
        }
        private void FillParserModeChoices()
        {
            // While this flag is set, ApplyParserModeChoice returns at once, so clearing and
            // refilling the list cannot change or save the mode.
            updatingParserChoices = true;
            try
            {
                parserModeBox.Items.Clear();
                parserModeBox.Items.AddRange(new object[] { "解析模式1", "解析模式2" });
                // A third, custom entry is listed only when a profile is loaded, so index 2 exists
                // only in that case.
                if (importedTelemetryProfile != null)
                    parserModeBox.Items.Add("自定义 · " + importedTelemetryProfile.Name);
                parserModeBox.DropDownWidth = 480;
                parserModeBox.Width = savedParserMode == "custom" ? 320 : 210;
                // Index mapping: 0 for "original", 1 for "extended", 2 for "custom" when a profile
                // is loaded. Any other saved value selects index 0.
                parserModeBox.SelectedIndex = savedParserMode == "custom" && importedTelemetryProfile != null
                    ? 2
                    : (savedParserMode == "extended" ? 1 : 0);
            }
            finally { updatingParserChoices = false; }
        }
        private void ApplyParserModeChoice()
        {
            if (updatingParserChoices) return;
            // The box is widened to 320 for the custom entry, whose text includes the profile
            // name.
            parserModeBox.Width = parserModeBox.SelectedIndex == 2 ? 320 : 210;
            // Index 2 counts as custom only while a profile is loaded; otherwise the choice falls
            // to "extended" or "original" by index.
            savedParserMode = parserModeBox.SelectedIndex == 2 && importedTelemetryProfile != null
                ? "custom"
                : (parserModeBox.SelectedIndex == 1 ? "extended" : "original");

            // The profile object must match the selected display basis.
            ProtocolProfile.Custom = savedParserMode == "custom" ? importedTelemetryProfile : null;
            // PWM and magnetometer fields are included in extended mode, or in custom mode when
            // the profile declares either of them.
            ProtocolProfile.IncludePwmMag = savedParserMode == "extended" ||
                                            (ProtocolProfile.Custom != null && (ProtocolProfile.Custom.HasPwm || ProtocolProfile.Custom.HasMag));
            RefreshProtocolDependentChoices();
            // Refreshes the choices that depend on the protocol before saving, so the stored
            // settings match the new mode.
            SaveNamingSettings();
        }
        private void InstallCustomParser(string json)
        {
            // Parse before committing: an incomplete mapping must not replace the
            // current working parser profile.
            CustomTelemetryProfile parsed = CustomTelemetryProfile.Parse(json);
            // Reached only when parsing succeeded; the JSON is kept so EncodeCustomParser can
            // store the exact text that was imported.
            importedTelemetryJson = json;
            importedTelemetryProfile = parsed;
            savedParserMode = "custom";
            // The list is rebuilt first with the flag set, so selecting the new custom entry
            // triggers nothing; the explicit call after it applies the mode and saves it.
            FillParserModeChoices();
            ApplyParserModeChoice();
        }
        private void ImportCustomParser(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "导入自定义解析模式",
                Filter = "地面站解析模板 (*.json)|*.json",
                CheckFileExists = true
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Files over 262144 bytes (256 KiB) are rejected before any text is read.
                    if (new FileInfo(dialog.FileName).Length > 262144L)
                        throw new InvalidDataException("模板不能超过256 KiB。");
                    InstallCustomParser(File.ReadAllText(dialog.FileName, Encoding.UTF8));
                    ShowSuccessNotice("已切换为自定义解析：" + importedTelemetryProfile.Name);
                }
                catch (Exception exception)
                {
                    ShowLargeMessage("解析模式未更改", exception.Message);
                }
            }
        }
    }
}
