/*
 * Reads and writes parameter scheme files for the board-parameter grid. Export writes a
 * "WRGS-PARAMETERS 1" header, PARSER and EXPORTED lines, and then, for each row with a valid name
 * and a plain decimal value, TYPE, ORDER, COLOR and DESCRIPTION metadata lines followed by
 * "name=value". Import runs the other way: ParseImportedBoardParameters checks the header, gathers
 * metadata through ParseParameterMetadata and resolves each value's type. ImportBoardParameters
 * then compares each entry with the current grid rows and shows the CreateBoardParameterPreview
 * dialog, and applies the list only after the user confirms. BeginParameterSend uses the shared
 * parameterSendBusy flag so that only one send batch runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Throws InvalidDataException on any malformed content instead of skipping it, so a partly
        /// broken file never yields a partial list.
        /// </summary>
        private List<ImportedBoardParameter> ParseImportedBoardParameters(IEnumerable<string> sourceLines)
        {
            // Leading blank lines are dropped so the header may follow them; a null source becomes
            // empty and fails the header check below.
            var lines = (sourceLines ?? Enumerable.Empty<string>()).SkipWhile(line => string.IsNullOrWhiteSpace(line)).ToArray();
            // A UTF-8 byte order mark on the first line is stripped so it cannot break the header
            // comparison.
            if (lines.Length > 0) lines[0] = (lines[0] ?? "").Trim().TrimStart('\uFEFF');
            if (lines.Length == 0 || !string.Equals((lines[0] ?? "").Trim(), "WRGS-PARAMETERS 1", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("不是地面站导出的参数方案文件。");
            var declaredTypes = ParseImportedParameterTypes(lines.Skip(1));
            // The whole array is passed because ParseParameterMetadata skips its own first
            // element, which here is the header.
            var declaredOrders = ParseParameterMetadata(lines, "ORDER");
            var declaredColors = ParseParameterMetadata(lines, "COLOR");
            var declaredDescriptions = ParseParameterMetadata(lines, "DESCRIPTION");
            var parameters = new List<ImportedBoardParameter>();
            var positions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in lines.Skip(1))
            {
                var line = (raw ?? "").Trim();
                // The name starts with a letter and is at most 64 characters; the value allows a
                // sign, a fraction or leading dot, and an exponent, so "KP = 1.5e-2" matches. A
                // metadata line such as "TYPE KP=int" fails here because a space follows "TYPE"
                // where "=" is required.
                var match = Regex.Match(line, @"^([A-Za-z][A-Za-z0-9_]{0,63})\s*=\s*([-+]?(?:(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][-+]?\d+)?))\s*$");
                if (!match.Success)
                {
                    // Lines shaped like "name=" but with a non-numeric value are errors, except
                    // the PARSER and EXPORTED header lines. Metadata, blank and other lines fall
                    // through and are ignored.
                    if (Regex.IsMatch(line, @"^[A-Za-z][A-Za-z0-9_]{0,63}\s*=") && !Regex.IsMatch(line, @"^(PARSER|EXPORTED)\s*=", RegexOptions.IgnoreCase))
                        throw new InvalidDataException("参数行的数值格式无效：" + line);
                    continue;
                }
                var name = match.Groups[1].Value;
                var valueText = match.Groups[2].Value;
                decimal parsedValue;
                // The regex accepts values that decimal cannot hold, such as "1e40", because
                // decimal tops out near 7.9e28; those values are rejected here.
                if (!decimal.TryParse(valueText, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedValue))
                    throw new InvalidDataException(name + " 的数值超出支持范围。");
                var type = ResolveImportedParameterType(declaredTypes, name, valueText);
                if (string.Equals(type, "int", StringComparison.Ordinal))
                {
                    // Integer values may be written with a zero fraction or an exponent: "3.0"
                    // becomes "3" and "1e2" becomes "100", while "2.5" is rejected.
                    if (!decimal.TryParse(valueText, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedValue) || parsedValue != decimal.Truncate(parsedValue))
                        throw new InvalidDataException(name + " 是整型参数，参数方案中的值必须为整数。");
                    valueText = parsedValue.ToString("0", CultureInfo.InvariantCulture);
                }
                var imported = new ImportedBoardParameter { Name = name, Value = valueText, ValueType = type };
                string raw2;
                if (declaredOrders.TryGetValue(name, out raw2))
                {
                    int order;
                    // NumberStyles.None admits only bare digits, so "+2", " 2" and "0" all fail;
                    // gaps between orders are still allowed.
                    if (!int.TryParse(raw2, NumberStyles.None, CultureInfo.InvariantCulture, out order) || order < 1) throw new InvalidDataException(name + " 的顺序无效。");
                    imported.Order = order;
                }
                // A COLOR line sets HasColor even for "default", where Color stays null and later
                // means "remove the custom color". No COLOR line means "keep the current color".
                if (declaredColors.TryGetValue(name, out raw2))
                {
                    imported.HasColor = true;
                    if (!string.Equals(raw2, "default", StringComparison.OrdinalIgnoreCase))
                    {
                        int rgb;
                        // Only "#RRGGBB" is accepted; for example "#FF8000" gives rgb 0xFF8000,
                        // split into R 255, G 128 and B 0, with alpha forced to 255.
                        if (!Regex.IsMatch(raw2, @"^#[0-9A-Fa-f]{6}$") || !int.TryParse(raw2.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb))
                            throw new InvalidDataException(name + " 的颜色无效。");
                        imported.Color = Color.FromArgb(255, (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
                    }
                }
                if (declaredDescriptions.TryGetValue(name, out raw2))
                {
                    // The description is Base64 of UTF-8 bytes; the strict decoder also rejects
                    // byte sequences that are not valid UTF-8.
                    try { imported.Description = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(raw2)); }
                    catch (Exception ex) { StationDiagnostics.RecordException("ParseImportedBoardParameters", ex); throw new InvalidDataException(name + " 的说明格式无效。", ex); }
                }
                int position;
                // A repeated name (case-insensitive) replaces the earlier entry in its first
                // position, so the last value wins without moving the row.
                if (positions.TryGetValue(name, out position)) parameters[position] = imported;
                else { positions[name] = parameters.Count; parameters.Add(imported); }
            }
            if (parameters.Count == 0) throw new InvalidDataException("参数方案中没有识别到有效的“参数名=数值”条目。");
            // Orders are all-or-nothing: if any entry has one, every entry needs one and all must
            // differ (1,3,2 sorts to 1,2,3; 1,1 throws).
            if (parameters.Any(parameter => parameter.Order.HasValue))
            {
                if (parameters.Any(parameter => !parameter.Order.HasValue) || parameters.Select(parameter => parameter.Order.Value).Distinct().Count() != parameters.Count)
                    throw new InvalidDataException("参数排序不完整或有重复，请重新导出方案。");
                parameters = parameters.OrderBy(parameter => parameter.Order.Value).ToList();
            }
            return parameters;
        }

        /// <summary>
        /// Returns name-to-text pairs for lines "KIND name=text", matched case-insensitively; a
        /// later line for the same name overwrites an earlier one.
        /// </summary>
        private Dictionary<string, string> ParseParameterMetadata(IEnumerable<string> lines, string kind)
        {
            var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in lines.Skip(1))
            {
                var line = (raw ?? "").Trim();
                // The cheap prefix test skips unrelated lines, so only lines that claim this kind
                // but have a bad name reach the throw below.
                if (!line.StartsWith(kind + " ", StringComparison.OrdinalIgnoreCase)) continue;
                var match = Regex.Match(line, "^" + kind + @"\s+([A-Za-z][A-Za-z0-9_]{0,63})\s*=\s*(.*)$", RegexOptions.IgnoreCase);
                if (!match.Success) throw new InvalidDataException(kind + " 元数据格式无效。");
                metadata[match.Groups[1].Value] = match.Groups[2].Value.Trim();
            }
            return metadata;
        }

        /// <summary>
        /// Type comes first from a TYPE line, where anything other than "int" counts as float, then
        /// from a matching grid row, then from a name and value heuristic.
        /// </summary>
        private string ResolveImportedParameterType(Dictionary<string, string> declaredTypes, string name, string value)
        {
            string type;
            if (declaredTypes != null && declaredTypes.TryGetValue(name, out type)) return string.Equals(type, "int", StringComparison.OrdinalIgnoreCase) ? "int" : "float";
            // The grid is consulted only once it has columns, meaning it has been set up.
            if (boardParameterGrid != null && boardParameterGrid.Columns.Count > 0)
            {
                var row = FindBoardParameterRow(name);
                if (row != null) return BoardParameterIsInteger(row) ? "int" : "float";
            }
            // Example: an unknown "GAIN=2" resolves to int and "KP=1.5" to float, but
            // "PWM_MAX=1.5" resolves to int and is then rejected by the caller as non-integer.
            return (name ?? "").StartsWith("PWM_", StringComparison.OrdinalIgnoreCase) || (name ?? "").EndsWith("_MODE", StringComparison.OrdinalIgnoreCase) || (value ?? "").IndexOf('.') < 0 ? "int" : "float";
        }

        private void ExportBoardParameters(object sender, EventArgs e)
        {
            SetupBoardParameterGrid();
            // EndEdit commits any cell still being edited so the export sees it; if the commit
            // fails, the export is abandoned.
            if (!boardParameterGrid.EndEdit()) return;
            Directory.CreateDirectory(ParameterSchemeDirectory);
            using (var dialog = new SaveFileDialog { InitialDirectory = ParameterSchemeDirectory, RestoreDirectory = true, Filter = "地面站参数方案|*.wrparam", FileName = "飞控参数方案_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".wrparam" })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return;
                // Written as UTF-8 without a byte order mark; the importer also strips one if it
                // is present.
                File.WriteAllLines(dialog.FileName, BuildParameterSchemeLines(), new UTF8Encoding(false));
                commandState.Text = "参数方案已导出：" + Path.GetFileName(dialog.FileName);
                commandState.ForeColor = Color.LimeGreen;
            }
        }

        private List<string> BuildParameterSchemeLines()
        {
            var lines = new List<string> { "WRGS-PARAMETERS 1", "PARSER=" + savedParserMode, "EXPORTED=" + DateTime.Now.ToString("o", CultureInfo.InvariantCulture) };
            foreach (DataGridViewRow row in boardParameterGrid.Rows)
            {
                var name = Convert.ToString(row.Cells["Parameter"].Value).Trim();
                var value = Convert.ToString(row.Cells["Value"].Value).Trim();
                Color sourceRowColor;
                // Rows with an invalid name or a value that is not a plain decimal (exponents are
                // not accepted here) are left out of the file with no warning.
                if (Regex.IsMatch(name, @"^[A-Za-z][A-Za-z0-9_]{0,63}$") && Regex.IsMatch(value, @"^[-+]?(?:\d+(?:\.\d*)?|\.\d+)$"))
                {
                    lines.Add("TYPE " + name + "=" + (BoardParameterIsInteger(row) ? "int" : "float"));
                    // ORDER is the 1-based grid position, which is the form the import's order
                    // comparison expects.
                    lines.Add("ORDER " + name + "=" + (row.Index + 1).ToString(CultureInfo.InvariantCulture));
                    lines.Add("COLOR " + name + "=" + (parameterRowColors.TryGetValue(name, out sourceRowColor) ? "#" + sourceRowColor.R.ToString("X2") + sourceRowColor.G.ToString("X2") + sourceRowColor.B.ToString("X2") : "default"));
                    // Base64 keeps a multi-line description, or one containing "=", on a single
                    // line; an empty cell encodes as an empty string.
                    lines.Add("DESCRIPTION " + name + "=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Convert.ToString(row.Cells["Description"].Value))));
                    // The value line follows its metadata, but the parser reads all metadata
                    // before the values, so line order within the file does not matter.
                    lines.Add(name + "=" + value);
                }
            }
            return lines;
        }

        private void ImportBoardParameters(object sender, EventArgs e)
        {
            SetupBoardParameterGrid();
            if (!boardParameterGrid.EndEdit()) return;
            Directory.CreateDirectory(ParameterSchemeDirectory);
            using (var dialog = new OpenFileDialog { InitialDirectory = ParameterSchemeDirectory, RestoreDirectory = true, Filter = "地面站参数方案|*.wrparam|文本文件|*.txt", Title = "导入飞控参数方案" })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return;
                try
                {
                    // The grid is committed again after the dialog closes, in case an edit began
                    // while it was open.
                    SetupBoardParameterGrid();
                    if (!boardParameterGrid.EndEdit()) return;
                    var parameters = ParseImportedBoardParameters(File.ReadAllLines(dialog.FileName, Encoding.UTF8));
                    // Each tuple holds name, current value, imported value and status, in the
                    // column order the preview grid shows.
                    var changes = new List<Tuple<string, string, string, string>>();
                    foreach (var parameter in parameters)
                    {
                        var existingRow = FindBoardParameterRow(parameter.Name);
                        var oldValue = existingRow == null ? "—" : Convert.ToString(existingRow.Cells["Value"].Value);
                        Color currentColor;
                        // Color counts as unchanged when the file has no COLOR line, when the
                        // stored color has the same ARGB, or when the file says "default" and no
                        // custom color is stored.
                        var colorUnchanged = parameter.HasColor
                            ? (parameter.Color.HasValue
                                ? (parameterRowColors.TryGetValue(parameter.Name, out currentColor) && currentColor.ToArgb() == parameter.Color.Value.ToArgb())
                                : !parameterRowColors.ContainsKey(parameter.Name))
                            : true;
                        // Order counts as unchanged when absent, or when it equals the row's
                        // current 1-based position.
                        var orderUnchanged = !parameter.Order.HasValue || (existingRow != null && existingRow.Index + 1 == parameter.Order.Value);
                        var descriptionUnchanged = parameter.Description == null || (existingRow != null && Convert.ToString(existingRow.Cells["Description"].Value) == parameter.Description);
                        // A missing row makes this false, but such rows are classed as new before
                        // the type is considered.
                        var typeUnchanged = existingRow != null && BoardParameterIsInteger(existingRow) == (parameter.ValueType == "int");
                        var status = existingRow == null
                            ? "新增"
                            : oldValue == parameter.Value && colorUnchanged && orderUnchanged && descriptionUnchanged && typeUnchanged ? "不变" : "变化";
                        changes.Add(Tuple.Create(parameter.Name, oldValue, parameter.Value, status));
                    }
                    // Cancelling returns before anything in the grid changes; on confirm, the
                    // preview grid is passed with this list to KeepSelectedImportParameters.
                    if (!ShowParameterDiffPreview(Path.GetFileName(dialog.FileName), changes, parameters)) return;
                    var addedParameterCount = ApplyConfirmedAchievementParameters(parameters);
                    // The message reports parameters.Count as read after the preview step, and
                    // states that nothing was sent to the board.
                    commandState.Text = "已导入勾选的 " + parameters.Count + " 项、新增 " + addedParameterCount + " 项；未自动发送。框选需要发送的参数后点击“设置选中参数”。";
                    commandState.ForeColor = Color.LimeGreen;
                }
                catch (Exception ex)
                {
                    // Parse and read errors are thrown before any grid change; every failure is
                    // recorded and shown with its message.
                    StationDiagnostics.RecordException("ImportBoardParameters", ex);
                    ShowLargeMessage("导入参数方案", "无法导入参数方案：\r\n" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns how many rows had to be created; existing rows are updated in place.
        /// </summary>
        private int ApplyImportedParameters(List<ImportedBoardParameter> parameters)
        {
            int added = 0;
            foreach (var parameter in parameters)
            {
                var row = FindBoardParameterRow(parameter.Name);
                if (row == null)
                {
                    // A new row is looked up again after AddBoardParameterRow so the updates below
                    // can work on it.
                    AddBoardParameterRow(parameter.Name, parameter.Value, "由参数方案导入", "导入", parameter.ValueType);
                    row = FindBoardParameterRow(parameter.Name);
                    added++;
                }
                row.Cells["ValueType"].Value = parameter.ValueType == "int" ? "整型" : "浮点型";
                row.Cells["Value"].Value = parameter.Value;
                BoardParameterAssignment(row);
                // A null description keeps the current text; HasColor false keeps the current
                // color, and a null Color removes the custom color.
                if (parameter.Description != null) row.Cells["Description"].Value = parameter.Description;
                if (parameter.HasColor)
                {
                    if (parameter.Color.HasValue) parameterRowColors[parameter.Name] = parameter.Color.Value;
                    else parameterRowColors.Remove(parameter.Name);
                }
            }
            // Rows follow the scheme's order when it carries one; otherwise
            // ApplyBottomParameterOrder is used.
            if (parameters.Any(parameter => parameter.Order.HasValue)) ApplySelectedParameterOrder(parameters);
            else ApplyBottomParameterOrder();
            StyleBoardParameterGrid(lightThemeActive);
            SyncNamingParameters(boardParameterGrid.Rows.Cast<DataGridViewRow>());
            SaveNamingSettings();
            return added;
        }

        /// <summary>
        /// Modal; returns true only when the user confirms with the OK result.
        /// </summary>
        private bool ShowParameterDiffPreview(string fileName, List<Tuple<string, string, string, string>> changes, List<ImportedBoardParameter> parameters = null)
        {
            using (var preview = CreateBoardParameterPreview(fileName, changes, parameters))
            {
                if (preview.ShowDialog(this) != DialogResult.OK) return false;
                // The diff grid is the only DataGridView created in the preview, so the first one
                // found is that grid.
                if (parameters != null) KeepSelectedImportParameters(parameters, AllControls(preview).OfType<DataGridView>().First());
                return true;
            }
        }

        private Form CreateBoardParameterPreview(string fileName, List<Tuple<string, string, string, string>> changes, List<ImportedBoardParameter> parameters = null)
        {
            // The larger size leaves room for the three extra columns added when a parameter list
            // is given.
            var preview = new StationForm { Text = "参数方案差异预览", StartPosition = FormStartPosition.CenterParent, Size = parameters == null ? new Size(900, 650) : new Size(1080, 720), MinimumSize = parameters == null ? new Size(720, 500) : new Size(960, 600), Font = new Font("Microsoft YaHei UI", 10.5f) };
            var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells, Margin = new Padding(0, 6, 0, 6) };
            grid.Columns.Add("Name", "参数"); grid.Columns.Add("Old", "当前值"); grid.Columns.Add("New", "导入值"); grid.Columns.Add("State", "状态");
            grid.Columns["Name"].MinimumWidth = 180;
            grid.Columns["Name"].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            // Sorting is disabled so rows keep the order of the changes list.
            foreach (DataGridViewColumn column in grid.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable;
            foreach (var item in changes) grid.Rows.Add(item.Item1, item.Item2, item.Item3, item.Item4);
            if (parameters != null)
            {
                grid.Columns.Add("Order", "方案顺序"); grid.Columns.Add("Color", "行颜色"); grid.Columns.Add("Description", "中文说明");
                foreach (DataGridViewRow row in grid.Rows)
                {
                    // Rows are matched to parameters by exact, case-sensitive name; every row came
                    // from the same list, so a match exists.
                    var item = parameters.First(parameter => parameter.Name == Convert.ToString(row.Cells["Name"].Value));
                    row.Cells["Order"].Value = item.Order.HasValue ? item.Order.Value.ToString() : "保留当前";
                    // Masking with 0xFFFFFF drops alpha, so an opaque orange prints as "#FF8000".
                    row.Cells["Color"].Value = item.HasColor ? (item.Color.HasValue ? "#" + (item.Color.Value.ToArgb() & 0xFFFFFF).ToString("X6") : "默认") : "保留当前";
                    row.Cells["Description"].Value = item.Description ?? "保留当前";
                    row.Cells["Description"].ToolTipText = item.Description ?? "旧方案未保存中文说明，保留当前内容";
                    row.Cells["New"].ToolTipText = (item.ValueType == "int" ? "整型" : "浮点型") + "\r\n" + (item.Description ?? "保留当前中文说明");
                }
            }
            // Fill sizing is switched off while weights and minimum widths are set and restored
            // afterwards.
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            foreach (DataGridViewColumn column in grid.Columns)
            {
                // With all seven columns the weights total 1050, so the name column gets about 29%
                // of the width and the description about 25%.
                column.FillWeight = column.Name == "Name" ? 300 : column.Name == "State" ? 80 : column.Name == "Color" ? 110 : column.Name == "Description" ? 260 : 100;
                if (column.Name != "Name") column.MinimumWidth = column.Name == "Description" ? 220 : column.Name == "State" ? 75 : 95;
                if (column.Name == "Description") column.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
                column.SortMode = DataGridViewColumnSortMode.NotSortable;
            }
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // Counts are taken from the status field, so they add up to the number of preview
            // rows.
            var summary = L("文件：" + fileName + "　变化 " + changes.Count(x => x.Item4 == "变化") + " 项，新增 " + changes.Count(x => x.Item4 == "新增") + " 项，不变 " + changes.Count(x => x.Item4 == "不变") + " 项。确认后恢复值、类型、说明及方案内的顺序和颜色；然后框选需要发送的参数并点击“设置选中参数”。旧方案无顺序/颜色时保留当前设置。", 9f, Color.Silver);
            summary.AutoSize = false; summary.Dock = DockStyle.Fill; summary.TextAlign = ContentAlignment.MiddleLeft;
            // Setting DialogResult on the form closes the modal dialog with that result.
            var cancel = B("取消", (s, e) => { preview.DialogResult = DialogResult.Cancel; });
            var apply = B("确认导入", (s, e) => { preview.DialogResult = DialogResult.OK; });
            cancel.Width = apply.Width = 140; SetButtonState(apply, "positive");
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            // The right-to-left flow places the confirm button at the far right, with cancel to
            // its left.
            buttons.Controls.Add(apply); buttons.Controls.Add(cancel);
            var content = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), RowCount = 3, ColumnCount = 1 };
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 64)); content.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); content.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            content.Controls.Add(summary, 0, 0); content.Controls.Add(grid, 0, 1); content.Controls.Add(buttons, 0, 2); preview.Controls.Add(content);
            // Enter confirms and Escape cancels through AcceptButton and CancelButton; the theme
            // is applied before the color cells are styled below.
            preview.AcceptButton = apply; preview.CancelButton = cancel; ApplyThemeToControl(preview, lightThemeActive);
            if (parameters != null)
                foreach (DataGridViewRow item in grid.Rows)
                {
                    var parameter = parameters.First(candidate => candidate.Name == Convert.ToString(item.Cells["Name"].Value));
                    // Only rows with an explicit color get a swatch; "default" and missing colors
                    // keep the theme's cell style.
                    if (!parameter.Color.HasValue) continue;
                    var displayColor = ParameterDisplayColor(parameter.Color.Value, lightThemeActive);
                    item.Cells["Color"].Style.BackColor = displayColor; item.Cells["Color"].Style.ForeColor = ParameterContrast(displayColor); item.Cells["Color"].Style.SelectionBackColor = displayColor; item.Cells["Color"].Style.SelectionForeColor = ParameterContrast(displayColor);
                }
            // The extra selection controls are wired only for an import that carries a parameter
            // list.
            if (parameters != null) ConfigureParameterImportSelection(preview, grid, buttons, apply, summary);
            return preview;
        }

        private List<string> BuildBoardParameterAssignments(IEnumerable<DataGridViewRow> source)
        {
            // A null source gives an empty list, and the grid's placeholder new row is never
            // included.
            var rows = source == null ? new List<DataGridViewRow>() : source.Where(row => row != null && !row.IsNewRow).ToList();
            return rows.Select(row => BoardParameterAssignment(row)).ToList();
        }

        private List<string> BuildAllBoardParameterCommands(IEnumerable<DataGridViewRow> source)
        {
            // Each assignment string is prefixed with "SET " to form a command.
            return BuildBoardParameterAssignments(source).Select(assignment => "SET " + assignment).ToList();
        }

        /// <summary>
        /// Returns true only when this call took the busy flag; a second call during a batch shows
        /// a message and returns false.
        /// </summary>
        private bool BeginParameterSend(string title)
        {
            if (parameterSendBusy) { ShowLargeMessage(title, "上一批参数仍在发送中，请等它结束后再操作。"); return false; }
            // The cancel request is cleared at the start so a request from an earlier batch cannot
            // stop this one.
            parameterSendCancelRequested = false;
            parameterSendBusy = true;
            // Disposed buttons are skipped because setting Enabled on them is not allowed.
            foreach (var button in parameterOperationButtons) if (!button.IsDisposed) button.Enabled = false;
            boardParameterGrid.Enabled = false;
            return true;
        }
    }
}
