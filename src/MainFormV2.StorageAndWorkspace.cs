/*
 * Lays out the settings tabs, manages the data storage folder, imports 3D models, saves and loads
 * workspace profiles, and styles buttons. For the settings tabs, MoveSettingsRows moves rows out
 * of a source table into new two-column tables. AddSettingsCategory places controls in a tab page
 * with its own scroll bar and calls a caller-supplied function to size them; LayoutSettingsGroup
 * and AlignSettingsCaptions size rows and line up captions. A storage change runs
 * StorageRootForSelection, PrepareStorageDirectories, VerifyStorageWritable, the config write and
 * then ApplyStoragePaths, in that order, so a failure leaves the old paths in place. Workspace
 * profiles are key=value text files behind a version header, with text values stored as Base64 of
 * UTF-8.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Gives the group the new width, recomputes the absolute heights of rows that hold flow
        /// panels, then returns the sum of all row heights plus vertical padding. That returned
        /// height lets the caller stack the next group below; for example, rows of 61 and 78 with
        /// 4+4 padding give 147.
        /// </summary>
        int LayoutSettingsGroup(TableLayoutPanel group, int top, int width)
        {
            group.Width = width;
            // 动画参数框需要两行时，必须同时撑开所在行和整个组。
            foreach (var tools in group.Controls.OfType<FlowLayoutPanel>().Where(f => f.Name == "AnimationSettingsControls"))
            {
                int rowIndex = group.GetPositionFromControl(tools).Row;
                // The row is at least 76 px high. The panel is measured at the width left after
                // 235 px for the caption column and margins, with a floor of 120 px, and 18 px is
                // added.
                group.RowStyles[rowIndex].Height = Math.Max(76,
                    FlowContentHeight(tools, Math.Max(120, width - 235 - tools.Margin.Horizontal)) + 18);
            }
            if (group.Name == "SettingsComputationRows" || group.Name == "SettingsCommunicationRows")
            {
                // 行高由子控件自己的换行尺寸决定，而不是硬写一个够用的高度。
                foreach (var products in group.Controls.OfType<FlowLayoutPanel>())
                {
                    int row = group.GetPositionFromControl(products).Row;
                    // A panel spanning both columns gets the full inner width; a single-column
                    // panel also loses the 210 px caption column. For example, width 900, padding
                    // 28 and margin 8 give 654, or 864 when spanning.
                    int valueWidth = Math.Max(120, width - group.Padding.Horizontal
                                                   - (group.GetColumnSpan(products) > 1 ? 0 : 210)
                                                   - products.Margin.Horizontal);
                    group.RowStyles[row].Height = Math.Max(78,
                        products.GetPreferredSize(new Size(valueWidth, 0)).Height + 22);
                }
            }
            var containerHeight = (int)Math.Ceiling(group.RowStyles.Cast<RowStyle>().Sum(row => row.Height))
                                  + group.Padding.Vertical;
            group.SetBounds(0, top, width, containerHeight);
            return containerHeight;
        }

        // 同一表格行中的标题可能对应组合控件而非 TextBox。
        // 这里以实际控件竖向中心对齐文字中心；不改变控件所在的表格行或布置。
        void AlignSettingsCaptions(TableLayoutPanel group)
        {
            // Only captions accepted by ControlDrivesAdjacentSettingsCaption are moved, and only
            // when column 1 of the same row holds a control.
            foreach (var label in group.Controls.OfType<Label>().Where(ControlDrivesAdjacentSettingsCaption))
            {
                int row = group.GetPositionFromControl(label).Row;
                var value = group.GetControlFromPosition(1, row);
                if (value == null) continue;
                // When the value cell is a flow panel, the first child accepted by
                // EffectiveSettingsInput is the target. Otherwise, or when no child qualifies, the
                // value control itself is used.
                var indicator = value as FlowLayoutPanel == null
                    ? value
                    : value.Controls.Cast<Control>().FirstOrDefault(EffectiveSettingsInput);
                if (indicator == null) indicator = value;
                // A child's Top is relative to its panel, so value.Top is added to get group
                // coordinates. For example, value.Top 100 and a child at Top 8 with Height 30 give
                // 123; a label at Top 100 with font height 20 then needs 13 px top padding.
                var measuredCenter = value.Top + (indicator == value
                    ? value.Height / 2
                    : indicator.Top + indicator.Height / 2);
                var desiredTop = Math.Max(0, measuredCenter - label.Top - label.Font.Height / 2);
                // The text is top-aligned so that the padding alone sets its height. The padding
                // is assigned only when it differs, so unchanged rows cause no property change on
                // each layout pass.
                label.TextAlign = ContentAlignment.TopLeft;
                if (label.Padding.Top != desiredTop) label.Padding = new Padding(0, desiredTop, 0, 0);
            }
        }

        // WinForms 无法把同一控件置为两个表格的子项。再创建一个表格，
        // 将原行中的控件连同布局信息移动过去，避免两份配置分裂。
        TableLayoutPanel MoveSettingsRows(TableLayoutPanel source, int[] sourceRows)
        {
            // Creates one row per entry in sourceRows, in the given order, with a fixed 210 px
            // caption column and a value column that takes the rest.
            var group = new BufferedTableLayoutPanel { ColumnCount = 2, RowCount = sourceRows.Length,
                Padding = new Padding(14, 4, 14, 4) };
            group.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210));
            group.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (var i = 0; i < sourceRows.Length; i++)
            {
                var oldRow = sourceRows[i];
                // Source row 9 starts at 170 px and every other row at 61 px; rows 9 and 11 are
                // resized later by the SizeChanged handler.
                group.RowStyles.Add(new RowStyle(SizeType.Absolute, oldRow == 9 ? 170 : 61));
                // Copied to a list first, because adding a control to the new table removes it
                // from source.Controls while that collection is being scanned.
                var moving = source.Controls.Cast<Control>().Where(c => source.GetPositionFromControl(c).Row == oldRow).ToList();
                foreach (var control in moving)
                {
                    // The column and span are read while the control is still in the source table,
                    // then reapplied in the new row i.
                    var column = source.GetPositionFromControl(control).Column;
                    var span = source.GetColumnSpan(control);
                    group.Controls.Add(control, column, i);
                    if (span > 1) group.SetColumnSpan(control, span);
                    if (control is Label)
                    {
                        control.Dock = DockStyle.Fill;
                        control.Margin = new Padding(0, 0, 12, 0);
                        ((Label)control).TextAlign = ContentAlignment.TopLeft;
                    }
                    var products = control as FlowLayoutPanel;
                    if (products != null) { products.WrapContents = true; products.Dock = DockStyle.Fill; }
                    if (oldRow == 9 && control is Label)
                    {
                        ((Label)control).TextAlign = ContentAlignment.TopLeft;
                        control.Padding = new Padding(0, 8, 0, 0);
                    }
                    // Flow panels from source rows 9 and 11 get their row height recomputed on
                    // every resize. The height is the panel's preferred height at the value-column
                    // width (at least 300) plus 12, with a minimum of 68 in a group named
                    // SettingsCommonRows and 78 elsewhere. For example, a client width of 800 and
                    // padding 28 measure at 562.
                    if ((oldRow == 9 || oldRow == 11) && products != null)
                    {
                        // The loop variable i is shared by all iterations of the for loop, so it
                        // is copied here; without the copy, every handler would see the final
                        // value of i.
                        var targetRow = i;
                        var toolsPanel = products;
                        group.SizeChanged += delegate
                        {
                            var preferred = toolsPanel.GetPreferredSize(new Size(
                                Math.Max(300, group.ClientSize.Width - 210 - group.Padding.Horizontal), 0)).Height + 12;
                            group.RowStyles[targetRow].Height = group.Name == "SettingsCommonRows" ? Math.Max(68, preferred) : Math.Max(78, preferred);
                        };
                    }
                }
            }
            // AlignSettingsCaptions changes label padding, which can raise Layout again. This flag
            // makes those nested calls return at once.
            var aligning = false;
            group.Layout += delegate {
                if (aligning) return; aligning = true;
                try { AlignSettingsCaptions(group); } finally { aligning = false; }
            };
            return group;
        }

        /// <summary>
        /// Builds the tab page as a viewport holding an inner panel that moves with the scroll bar;
        /// the body sits 12 px down inside it. layoutControls receives the content width and must
        /// return the content height.
        /// </summary>
        void AddSettingsCategory(TabControl categories, string title, Control[] controls, Func<int, int> layoutControls)
        {
            // 每个分类自带滚动条；小屏下仍可纵向滚动分类内容。
            var category = new TabPage(title) { Padding = new Padding(14), UseVisualStyleBackColor = false };
            var viewport = new BufferedPanel { Dock = DockStyle.Fill, Name = "SettingsViewport" };
            var scroll = new ThemedVerticalScrollBar { Dock = DockStyle.Right };
            var inner = new BufferedPanel { Name = "SettingsCategoryContent" };
            var body = new BufferedPanel();
            foreach (var control in controls) body.Controls.Add(control);
            inner.Controls.Add(body);
            viewport.Controls.Add(inner);
            category.Controls.Add(viewport);
            category.Controls.Add(scroll);
            categories.TabPages.Add(category);
            // Setting bounds inside the layout can resize the viewport and raise Resize again; the
            // flag stops that from re-entering.
            bool layingOut = false;
            Action layout = delegate
            {
                if (layingOut) return;
                layingOut = true;
                try
                {
                    // Content width is the viewport width minus 24, but never below 760; for
                    // example, a client width of 1000 gives 976.
                    int width = Math.Max(760, viewport.ClientSize.Width - 24);
                    int height = layoutControls(width);
                    body.SetBounds(0, 12, width, height);
                    inner.SetBounds(0, -scroll.Value, width, 12 + height);
                    // The scroll range is the full content height against the visible height.
                    // inner.Top is set again afterwards in case the new range changed
                    // scroll.Value.
                    scroll.SetRange(inner.Height, viewport.ClientSize.Height);
                    inner.Top = -scroll.Value;
                }
                finally { layingOut = false; }
            };
            viewport.Resize += delegate { layout(); };
            category.VisibleChanged += delegate { if (category.Visible) layout(); };
            scroll.ValueChanged += delegate { inner.Top = -scroll.Value; };
            MouseEventHandler wheel = delegate(object sender, MouseEventArgs e)
            {
                // Each 120-unit wheel notch scrolls 72 px, against the wheel direction. For
                // example, a Delta of -240 gives ScrollBy(144). Integer division means a delta
                // smaller than 120 scrolls nothing.
                scroll.ScrollBy(-(e.Delta / 120) * 72);
            };
            viewport.MouseWheel += wheel;
            // Handlers attach only to the controls that AllControls returns at this moment;
            // controls added later get none.
            foreach (Control c in AllControls(inner))
            {
                if (c is Panel || c is Label || c is Button) c.MouseWheel += wheel;
                var target = c;
                // A TextBox font change can alter its height, so the content is laid out again.
                if (target is TextBox) target.FontChanged += delegate { layout(); };
                if (!target.TabStop) continue;
                // Because inner.Top equals -scroll.Value, t is the control's offset within the
                // content. For example, with Value 200, a visible height of 400 and a control at t
                // 650 with Height 30, the view scrolls by 80.
                target.Enter += delegate
                {
                    // 键盘切换时把当前控件带入可见区域。
                    int t = inner.PointToClient(target.PointToScreen(Point.Empty)).Y;
                    if (t < scroll.Value) scroll.ScrollBy(t - scroll.Value);
                    else if (t + target.Height > scroll.Value + viewport.ClientSize.Height)
                        scroll.ScrollBy(t + target.Height - scroll.Value - viewport.ClientSize.Height);
                };
            }
            scroll.SetTheme(lightThemeActive);
            layout();
        }

        /// <summary>
        /// Rejects empty or relative paths, then trims trailing separators. A bare drive such as
        /// "D:" gets its separator back so that Combine yields "D:\WATERPOCKET" and not a
        /// drive-relative path. A chosen folder already named WATERPOCKET (any case) is used as it
        /// is.
        /// </summary>
        static string StorageRootForSelection(string selectedDirectory)
        {
            if (string.IsNullOrWhiteSpace(selectedDirectory) || !Path.IsPathRooted(selectedDirectory))
                throw new ArgumentException("请选择有效的完整文件夹路径。");
            string root = Path.GetFullPath(selectedDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (root.Length == 2 && root[1] == ':') root += Path.DirectorySeparatorChar;
            // 不反复叠加同名目录。
            return string.Equals(Path.GetFileName(root), "WATERPOCKET", StringComparison.OrdinalIgnoreCase)
                ? root
                : Path.Combine(root, "WATERPOCKET");
        }

        /// <summary>
        /// Creates the fixed folder tree under root; CreateDirectory leaves folders that already
        /// exist untouched. The forward slashes are converted to the platform separator.
        /// </summary>
        void PrepareStorageDirectories(string root)
        {
            string[] paths = {
                "飞行数据", "飞行数据/波形", "飞行数据/数据", "飞行数据/参数方案", "飞行数据/视频",
                "飞行数据/事件日志", "飞行数据/神经网络模型", "飞行数据/神经网络数据集库",
                "虚拟仿真/波形", "虚拟仿真/数据", "模型库"
            };
            foreach (string relative in paths)
                Directory.CreateDirectory(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        }

        /// <summary>
        /// Writes one byte to a uniquely named file. CreateNew fails if that name exists, and
        /// DeleteOnClose removes the file when the stream is disposed; any failure throws to the
        /// caller.
        /// </summary>
        static void VerifyStorageWritable(string root)
        {
            string check = Path.Combine(root, ".wrgs-write-check-" + Guid.NewGuid().ToString("N"));
            using (var file = new FileStream(check, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
            {
                file.WriteByte(0); file.Flush();
            }
        }

        /// <summary>
        /// Points all data, simulation and model paths at root. The event log name takes today's
        /// date at the moment of this call and is written under eventLogLock.
        /// </summary>
        void ApplyStoragePaths(string root)
        {
            storageRootPath = root;
            dataDir = Path.Combine(root, "飞行数据");
            simulationDir = Path.Combine(root, "虚拟仿真");
            modelLibraryDir = Path.Combine(root, "模型库");
            lock (eventLogLock) eventLogPath = Path.Combine(dataDir, "事件日志", "事件_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            UpdateStorageLocationDisplay();
        }

        /// <summary>
        /// Starts from the program directory. A saved config holds the Base64 of the UTF-8 path,
        /// and it is used only if it decodes to a rooted path whose folders can be created and
        /// written to. Otherwise the error is kept for display and the program directory stays in
        /// use.
        /// </summary>
        void InitializeStorageLocation()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            if (File.Exists(StorageConfigPath))
            {
                try
                {
                    string saved = Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(StorageConfigPath, Encoding.UTF8).Trim()));
                    if (string.IsNullOrWhiteSpace(saved) || !Path.IsPathRooted(saved)) throw new InvalidDataException("存储位置配置无效。");
                    saved = Path.GetFullPath(saved);
                    PrepareStorageDirectories(saved); VerifyStorageWritable(saved);
                    root = saved;
                }
                catch (Exception ex)
                {
                    StationDiagnostics.RecordException("InitializeStorageLocation", ex);
                    storageLocationError = "已保存的位置不可用，暂用程序目录；请重新选择。原因：" + ex.Message;
                }
            }
            PrepareStorageDirectories(root); ApplyStoragePaths(root);
        }

        void ChangeStorageLocation(string selectedDirectory)
        {
            // Every check runs before the config is touched, so an exception here leaves the
            // current paths and config as they were.
            string nextRoot = StorageRootForSelection(selectedDirectory);
            PrepareStorageDirectories(nextRoot); VerifyStorageWritable(nextRoot);
            Directory.CreateDirectory(Path.GetDirectoryName(StorageConfigPath));
            // The new path goes to a unique temp file first. File.Replace or File.Move then swaps
            // it in as the config, and the finally block deletes the temp file if that step
            // failed.
            string pending = StorageConfigPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(pending, Convert.ToBase64String(Encoding.UTF8.GetBytes(nextRoot)), new UTF8Encoding(false));
                if (File.Exists(StorageConfigPath)) File.Replace(pending, StorageConfigPath, null); else File.Move(pending, StorageConfigPath);
            }
            finally { if (File.Exists(pending)) File.Delete(pending); }
            // The stored error is cleared only after the config has been written.
            storageLocationError = ""; ApplyStoragePaths(nextRoot);
        }

        void SelectStorageLocation(object sender, EventArgs e)
        {
            try {
                string chosen = StationFolderPicker.Choose(this, "选择数据存储位置", storageRootPath);
                // A null result means the picker was cancelled, and nothing changes.
                if (chosen == null) return;
                ChangeStorageLocation(chosen);
                ShowSuccessNotice("默认数据存储位置已保存：\n" + storageRootPath);
            }
            catch (Exception ex) { StationDiagnostics.RecordException("SelectStorageLocation", ex); ShowLargeMessage("无法更改存储位置", "原存储位置保持不变。\r\n" + ex.Message); }
        }

        void UpdateStorageLocationDisplay()
        {
            if (storageLocationDisplay != null) storageLocationDisplay.Text = storageRootPath;
            // The note shows the last storage error if there is one, and the default hint
            // otherwise.
            if (storageLocationNote != null) storageLocationNote.Text = string.IsNullOrEmpty(storageLocationError) ? "自动创建 WATERPOCKET 并记住位置；已有文件和进行中的记录保留原路径。" : storageLocationError;
        }

        /// <summary>
        /// The loop stops at the shorter of the column list and the checkbox list, so any extra
        /// columns keep their visibility.
        /// </summary>
        void UpdateAnalysisVisibility()
        {
            // 勾选项依次对应表格列。
            for (int i = 0; i < metricGrid.Columns.Count && i < analysisVisibility.Items.Count; i++)
                metricGrid.Columns[i].Visible = analysisVisibility.GetItemChecked(i);
        }
        /// <summary>
        /// Library files are named by the first 12 hex characters of the SHA-256 hash plus "_", so
        /// re-importing the same file reuses the copy already in the library. A new copy gets a
        /// label in which every run of characters other than letters, digits, "_" and "-" becomes
        /// one "_"; for example, "my rocket v2" becomes "my_rocket_v2". File.Copy does not
        /// overwrite.
        /// </summary>
        void SelectModel(object sender, EventArgs e)
        {
            var d=new OpenFileDialog{Filter="Wavefront OBJ 模型|*.obj"};
            if(d.ShowDialog()!=DialogResult.OK) return;
            try {
                string hash;
                using (var sha = SHA256.Create())
                using (var input = File.OpenRead(d.FileName))
                    hash = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
                string existing = Directory.GetFiles(modelLibraryDir, "*.obj")
                    .FirstOrDefault(file => Path.GetFileName(file).StartsWith(hash.Substring(0, 12) + "_", StringComparison.OrdinalIgnoreCase));
                bool reused = !string.IsNullOrEmpty(existing);
                if (!reused) {
                    string label = Regex.Replace(Path.GetFileNameWithoutExtension(d.FileName), @"[^\p{L}\p{N}_-]+", "_");
                    existing = Path.Combine(modelLibraryDir, hash.Substring(0, 12) + "_" + label + ".obj");
                    File.Copy(d.FileName, existing, false);
                }
                // A model that does not load leaves the current one as it was, and its copy goes.
                try { statusModel.LoadObj(existing); simModel.LoadObj(existing); }
                catch { if (!reused) File.Delete(existing); throw; }
                // The active path changes only after both views have loaded the model, and it is
                // then saved with the other settings.
                activeModelPath = existing;
                UpdateModelStats(); SaveNamingSettings();
                ShowSuccessNotice(reused ? "该模型已存在，已切换到模型库中的同一模型。" : "模型已复制到地面站模型库，并设为当前模型。");
            } catch(Exception ex) { StationDiagnostics.RecordException("SelectModel", ex); ShowLargeMessage("导入模型失败", ex.Message); }
        }
        void ClearCurrentModel(object sender, EventArgs e)
        {
            // Clears both model views and the saved path, then shows the placeholder name.
            activeModelPath=""; statusModel.ClearModel(); simModel.ClearModel();
            statusModel.ModelName=simModel.ModelName="尚未导入模型"; UpdateModelStats(); SaveNamingSettings();
        }
        void UpdateModelStats()
        {
            modelPathLabel.Text=string.IsNullOrEmpty(activeModelPath)?"当前：尚未导入模型":"当前："+Path.GetFileName(activeModelPath)+"　｜　顶点 "+statusModel.VertexCount+"　显示面 "+statusModel.FaceCount+"　（模型库已记忆）";
        }
        void SelectPython(object sender, EventArgs e)
        {
            var d=new OpenFileDialog{Filter="Python 解释器|python.exe|可执行程序|*.exe"};
            if(d.ShowDialog()==DialogResult.OK){ pythonPath=d.FileName; SaveNamingSettings(); ShowSuccessNotice("已选择 Python：\n"+pythonPath+"\n需安装 numpy；matplotlib 可选。"); }
        }
        /// <summary>
        /// The first line is the version header checked on import. Page name, model view and model
        /// path are Base64 of UTF-8, so any "=" or line breaks in them cannot break the key=value
        /// lines. A null page falls back to a fixed default.
        /// </summary>
        void ExportWorkspaceProfile(object sender, EventArgs e)
        { var d=new SaveFileDialog{Filter="地面站工作区方案|*.wrworkspace",FileName="工作区_"+DateTime.Now.ToString("yyyyMMdd_HHmmss")+".wrworkspace"};
          if(d.ShowDialog()!=DialogResult.OK) return;
          var lines=new[]{"WRGS-WORKSPACE 1","PAGE="+Convert.ToBase64String(Encoding.UTF8.GetBytes(currentPageName??"飞控状态")),"PARSER="+savedParserMode,"CUSTOM_PARSER="+EncodeCustomParser(),
              "WAVE_MODE="+waveMode.SelectedIndex,"WAVE_QUANTITY="+waveQuantity.SelectedIndex,"XSPAN="+V(xSpan.Value),"LINE_WIDTH="+V(waveLineWidth.Value),
              "MODEL_VIEW="+Convert.ToBase64String(Encoding.UTF8.GetBytes(modelView.Text??"")),
              "MODEL_PATH="+Convert.ToBase64String(Encoding.UTF8.GetBytes(activeModelPath??""))};
          File.WriteAllLines(d.FileName,lines,new UTF8Encoding(false)); ShowSuccessNotice("工作区方案已保存。它只保存界面与显示配置，不包含飞行数据。 "); }

        void ImportWorkspaceProfile(object sender, EventArgs e)
        { var d=new OpenFileDialog{Filter="地面站工作区方案|*.wrworkspace"}; if(d.ShowDialog()!=DialogResult.OK) return;
          // The header must match exactly after trimming. value() returns the text after "=" on
          // the first line whose key matches case-insensitively, or "" when the key is missing.
          string[] lines; try{ lines=File.ReadAllLines(d.FileName,Encoding.UTF8); }catch(Exception ex){ ShowLargeMessage("工作区方案","无法读取文件："+ex.Message); return; }
          if(lines.Length==0||lines[0].Trim()!="WRGS-WORKSPACE 1"){ ShowLargeMessage("工作区方案","文件格式不正确。"); return; }
          Func<string,string> value=key=>{var s=lines.FirstOrDefault(l=>l.StartsWith(key+"=",StringComparison.OrdinalIgnoreCase)); return s==null?"":s.Substring(key.Length+1);};
          RestoreWorkspaceParser(value("PARSER"), value("CUSTOM_PARSER"));
          // Indexes are applied only when they fall inside the list. Decimals are parsed with the
          // invariant culture and clamped to the control's range, so an out-of-range value lands
          // on the nearest limit.
          int i; if(int.TryParse(value("WAVE_MODE"),out i)&&i>=0&&i<waveMode.Items.Count)waveMode.SelectedIndex=i;
          if(int.TryParse(value("WAVE_QUANTITY"),out i)&&i>=0&&i<waveQuantity.Items.Count)waveQuantity.SelectedIndex=i;
          decimal dec; if(decimal.TryParse(value("XSPAN"),NumberStyles.Float,CultureInfo.InvariantCulture,out dec))xSpan.Value=Math.Max(xSpan.Minimum,Math.Min(xSpan.Maximum,dec));
          if(decimal.TryParse(value("LINE_WIDTH"),NumberStyles.Float,CultureInfo.InvariantCulture,out dec))waveLineWidth.Value=Math.Max(waveLineWidth.Minimum,Math.Min(waveLineWidth.Maximum,dec));
          // Each Base64 field has its own empty catch, so one bad field leaves the rest of the
          // import running. A model path is loaded only if the file exists and its full path
          // starts with the model library folder.
          try{var mv=Encoding.UTF8.GetString(Convert.FromBase64String(value("MODEL_VIEW"))); if(modelView.Items.Contains(mv)) modelView.SelectedItem=mv;}catch{}
          try{var mp=Encoding.UTF8.GetString(Convert.FromBase64String(value("MODEL_PATH"))); if(File.Exists(mp)&&Path.GetFullPath(mp).StartsWith(Path.GetFullPath(modelLibraryDir),StringComparison.OrdinalIgnoreCase)){activeModelPath=mp;statusModel.LoadObj(mp);simModel.LoadObj(mp);UpdateModelStats();}}catch{}
          // The page is shown only if a factory exists for its name; the restored settings are
          // then saved.
          try{var pg=Encoding.UTF8.GetString(Convert.FromBase64String(value("PAGE"))); if(pageFactories.ContainsKey(pg))ShowPage(pg,false);}catch{} SaveNamingSettings();
          ShowSuccessNotice("工作区方案已加载：页面、解析模式、波形显示和模型视图已恢复。 "); }

        void SelectMatlab(object sender, EventArgs e)
        {
            var d=new OpenFileDialog{Filter="MATLAB / GNU Octave|matlab.exe;octave-cli.exe;octave.exe|可执行程序|*.exe"};
            if(d.ShowDialog()==DialogResult.OK){ matlabPath=d.FileName; SaveNamingSettings(); ShowSuccessNotice("已选择 MATLAB 兼容环境：\n"+matlabPath);}
        }
        /// <summary>
        /// Uses the setup script from the runtime components if present, and otherwise from the
        /// program directory. It runs through the shell with its own folder as the working
        /// directory.
        /// </summary>
        void OpenPythonSetup(object sender, EventArgs e)
        {
            var script = RuntimeComponentPath("配置Python环境.cmd");
            if (!File.Exists(script)) script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"配置Python环境.cmd");
            if (!File.Exists(script)) { StationMessageBox.Show("运行组件中缺少“配置Python环境.cmd”。", Text); return; }
            Process.Start(new ProcessStartInfo(script){UseShellExecute=true,WorkingDirectory=Path.GetDirectoryName(script)});
        }
        /// <summary>
        /// Puts the caption in column 0 and the control in column 1 of the given row, with both
        /// filling their cells.
        /// </summary>
        void AddRow(TableLayoutPanel f, int row, string name, Control c)
        {
            var l = Caption(name);
            l.Dock = DockStyle.Fill;
            l.Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Regular);
            l.TextAlign = ContentAlignment.MiddleLeft;
            c.Dock = DockStyle.Fill;
            c.Margin = new Padding(4, 8, 6, 8);
            c.Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Regular);
            f.Controls.Add(l,0,row);
            f.Controls.Add(c,1,row);
        }
        void StyleButton(Button b)
        {
            b.Height=46;
            b.Margin=new Padding(5);
            b.FlatStyle=FlatStyle.Flat;
            b.BackColor=ThemePalette.ButtonBgDark;
            b.ForeColor=Color.FromArgb(232,248,255);
            b.FlatAppearance.BorderColor=ThemePalette.ButtonBorderDark;
            b.FlatAppearance.BorderSize=2;
            b.FlatAppearance.MouseOverBackColor=ThemePalette.ButtonHoverDark;
            b.FlatAppearance.MouseDownBackColor=ThemePalette.ButtonDownDark;
            b.Font=new Font("Microsoft YaHei UI",11.5F,FontStyle.Bold);
            b.Padding=new Padding(10,2,10,2);
            b.Cursor=Cursors.Hand;
            b.UseVisualStyleBackColor=false;
            // Ampersands are shown literally and labels are never ellipsized.
            b.UseMnemonic=false;
            b.AutoEllipsis=false;
            // AccessibleDescription carries a "button-state:" tag that SetButtonState rewrites. It
            // is set to normal only when empty, so a state already assigned is kept.
            if(string.IsNullOrEmpty(b.AccessibleDescription))b.AccessibleDescription="button-state:normal";
            ConfigureReadableButton(b);
            FitButtonText(b);
        }
        /// <summary>
        /// A null button is ignored, and a null state means normal; the theme is reapplied so the
        /// new state takes effect.
        /// </summary>
        void SetButtonState(Button button,string state)
        {
            if(button==null)return;
            button.AccessibleDescription="button-state:"+(state??"normal");
            ApplyButtonTheme(button,lightThemeActive);
        }
    }
}
