/*
 * Builds the settings page as a tabbed panel of three categories: common and file settings,
 * computation and communication, and data and analysis. Most rows are first placed in one 15-row
 * staging grid and then split into three row groups. Each group is placed into a tab through a
 * layout callback that takes the available width and returns the content height. After the tabs
 * are built, two passes run over the controls. The first raises fonts to at least 12 pt and
 * records their base sizes. The second wraps each text box in the naming and user-data grids in a
 * framed panel that positions it by hand.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
   public partial class MainFormV2 : StationForm
   {
      /// <summary>
      /// Assembles and returns the whole settings page. Field controls created elsewhere are
      /// configured, wired to their handlers and placed here. Layout is recomputed whenever the
      /// page resizes.
      /// </summary>
      Panel SettingsPage()
      {
         Panel p = Page("程序设置");
         // Storage block with three rows: the path frame (80 px), the two folder buttons (70 px),
         // and a note label that fills the rest.
         TableLayoutPanel storage = new TableLayoutPanel { ColumnCount = 1, RowCount = 3, Padding = new Padding(4) };
         storage.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));
         storage.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
         storage.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
         SettingsFieldPanel storageFrame = new SettingsFieldPanel
         {
            Name = "StorageLocationFrame",
            Tag = "storage-path",
            Dock = DockStyle.Fill,
            Margin = new Padding(3, 0, 3, 8)
         };
         Label storageCaption = L("存储位置", 14, cyan);
         storageCaption.Name = "StorageLocationCaption";
         storageCaption.Tag = "settings-heading";
         storageCaption.AutoSize = false;
         storageCaption.Font = new Font("Microsoft YaHei UI", 14, FontStyle.Bold);
         storageCaption.TextAlign = ContentAlignment.MiddleLeft;
         storageLocationDisplay = new TextBox
         {
            Name = "StorageLocationDisplay",
            AccessibleName = "当前数据存储路径",
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Regular)
         };
         storageFrame.Controls.Add(storageCaption);
         storageFrame.Controls.Add(storageLocationDisplay);
         Action layoutStoragePath = delegate
         {
            // Lays out the caption and path box by hand inside the frame. With an 80 px client
            // height, the caption gets 64 px, at least 20. A path box with a preferred height of
            // 24 is centred at top (80-24)/2 = 28. It starts at x 150 and spans the client width
            // minus 166, at least 60 px.
            storageCaption.SetBounds(16, 8, 122, Math.Max(20, storageFrame.ClientSize.Height - 16));
            int inputHeight = storageLocationDisplay.PreferredHeight;
            storageLocationDisplay.SetBounds(150, Math.Max(0, (storageFrame.ClientSize.Height - inputHeight) / 2), Math.Max(60, storageFrame.ClientSize.Width - 166), inputHeight);
         };
         // Layout runs again on both resize and font change, because the path box's
         // PreferredHeight depends on its font.
         storageFrame.Resize += delegate { layoutStoragePath(); };
         storageLocationDisplay.FontChanged += delegate { layoutStoragePath(); };
         Button storageButton = B("更改数据存储位置…", SelectStorageLocation);
         storageButton.Name = "SelectStorageLocationButton";
         storageButton.Width = 245;
         Button openStorage = B("打开存储文件夹", delegate {
            // Shell execute opens the storage root folder. A failure, such as a missing folder, is
            // recorded in diagnostics and shown in a dialog instead of escaping the click handler.
            try { Process.Start(new ProcessStartInfo { FileName = storageRootPath, UseShellExecute = true }); }
            catch (Exception ex) { StationDiagnostics.RecordException("SettingsPage", ex); ShowLargeMessage("存储位置", ex.Message); }
         });
         openStorage.Width = 220;
         FlowLayoutPanel storagePathRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
         storagePathRow.Controls.Add(storageButton);
         storagePathRow.Controls.Add(openStorage);
         storageLocationNote = L("", 10f, Color.Silver);
         storageLocationNote.AutoSize = false;
         storageLocationNote.Dock = DockStyle.Fill;
         storage.Controls.Add(storageFrame, 0, 0);
         storage.Controls.Add(storagePathRow, 0, 1);
         storage.Controls.Add(storageLocationNote, 0, 2);
         // Called only after storageLocationDisplay and storageLocationNote have both been
         // assigned above, since it works with those fields.
         UpdateStorageLocationDisplay();
         // Staging grid: two columns and twelve 61 px rows at first. Row 9 holds the wrapping
         // alert tools and is 129 px tall. The rows are later split into three groups, and the
         // grid is disposed.
         TableLayoutPanel g = new TableLayoutPanel { ColumnCount = 2, RowCount = 12 };
         g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 235));
         g.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
         for (int index = 0; index < 12; index++) g.RowStyles.Add(new RowStyle(SizeType.Absolute, 61));
         g.RowStyles[9].Height = 129;
         FlowLayoutPanel pythonRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
         Button selectPython = B("选择 Python 解释器", SelectPython);
         selectPython.Width = 240;
         Button pythonSetup = B("配置文件夹 Python", OpenPythonSetup);
         pythonSetup.Width = 230;
         pythonRow.Controls.Add(selectPython);
         pythonRow.Controls.Add(pythonSetup);
         g.Controls.Add(Caption("Python 计算环境"), 0, 0); g.Controls.Add(pythonRow, 1, 0);
         FlowLayoutPanel matlabRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
         Button selectMatlab = B("选择 MATLAB 程序", SelectMatlab);
         selectMatlab.Width = 240;
         matlabRow.Controls.Add(selectMatlab);
         g.Controls.Add(Caption("MATLAB 计算环境"), 0, 1); g.Controls.Add(matlabRow, 1, 1);
         g.Controls.Add(Caption("模型展示视图"), 0, 2);
         modelView.Anchor = AnchorStyles.Left;
         modelView.Width = 280;
         modelView.Font = new Font("Microsoft YaHei UI", 10.5f);
         g.Controls.Add(modelView, 1, 2);
         FlowLayoutPanel modelRow = new FlowLayoutPanel { Dock = DockStyle.Fill };
         Button selectModel = B("导入 OBJ 模型", SelectModel);
         Button clearModel = B("清除当前模型", ClearCurrentModel);
         Button openLibrary = B("打开模型库", delegate { Process.Start(new ProcessStartInfo { FileName = modelLibraryDir, UseShellExecute = true }); });
         selectModel.Width = 190;
         clearModel.Width = 170;
         openLibrary.Width = 150;
         modelRow.Controls.Add(selectModel);
         modelRow.Controls.Add(clearModel);
         modelRow.Controls.Add(openLibrary);
         g.Controls.Add(Caption("飞行器模型"), 0, 3); g.Controls.Add(modelRow, 1, 3);
         modelPathLabel.Dock = DockStyle.Fill;

         FlowLayoutPanel statsRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
         modelFaceLimit.DecimalPlaces = 0;
         modelFaceLimit.Increment = 500;
         modelFaceLimit.Width = 130;
         // Reapplies the face limit by reloading the active OBJ file. Without an existing model
         // file it only shows a message.
         Button applyFaceLimit = B("应用显示面数量", delegate
         {
            if (string.IsNullOrEmpty(activeModelPath) || !File.Exists(activeModelPath)) { ShowLargeMessage("模型显示", "请先导入 OBJ 模型。"); return; }
            // The limit is set on both the status and simulation models before each one reloads
            // the file, so the new limit takes effect for that load.
            statusModel.RenderFaceLimit = simModel.RenderFaceLimit = (int)modelFaceLimit.Value;
            statusModel.LoadObj(activeModelPath); simModel.LoadObj(activeModelPath); UpdateModelStats();
         });
         applyFaceLimit.Width = 195;
         statsRow.Controls.Add(modelFaceLimit);
         statsRow.Controls.Add(applyFaceLimit);
         g.Controls.Add(Caption("模型显示面数"), 0, 4);
         g.Controls.Add(statsRow, 1, 4);
         g.Controls.Add(modelPathLabel, 0, 5); g.SetColumnSpan(modelPathLabel, 2);
         UpdateModelStats();
         // The choices are filled before SelectedIndexChanged is subscribed, so filling the list
         // never triggers ApplyParserModeChoice.
         FillParserModeChoices(); parserModeBox.DropDownStyle = ComboBoxStyle.DropDownList; parserModeBox.DropDownWidth = 210; parserModeBox.Width = 210;
         parserModeBox.SelectedIndexChanged += delegate { ApplyParserModeChoice(); };
         Label parserIcon = Caption("地面站解析模式");
         parserIcon.Dock = DockStyle.Fill;
         parserIcon.Font = new Font("Microsoft YaHei UI", 11, FontStyle.Bold);
         parserIcon.TextAlign = ContentAlignment.MiddleLeft;
         parserModeBox.Anchor = AnchorStyles.Left;
         parserModeBox.Font = new Font("Microsoft YaHei UI", 11, FontStyle.Bold);
         FlowLayoutPanel parserModeRow = new FlowLayoutPanel {
            Name = "ParserModeControls",
            Dock = DockStyle.Fill,
            WrapContents = true,
            Margin = Padding.Empty
         };
         parserModeBox.Margin = new Padding(0, 5, 10, 0);
         Button parserHelp = B("？", delegate { ShowParserHelp(); });
         parserHelp.Name = "ParserModeHelp";
         parserHelp.Size = new Size(46, 44);
         parserHelp.AccessibleName = "解析模式说明";
         parserHelp.Anchor = AnchorStyles.Left;
         parserHelp.Margin = new Padding(0, 5, 0, 0);
         shortcutToolTip.SetToolTip(parserHelp, "解析模式1（原始模式）\r\n解析基础遥测及用户自定义数据，不解析 PWM 与磁力计；监测页隐藏 PWM 卡片，并扩展角速度与加速度区域。\r\n\r\n解析模式2（扩展模式）\r\n在基础遥测上解析三轴磁力计和四路 PWM，监测页显示 PWM 卡片。\r\n\r\n按实际板端发送格式选择。此设置只改变电脑端解析，不会更改板端配置。");
         parserModeRow.Controls.Add(parserModeBox);
         parserModeRow.Controls.Add(parserHelp);
         Button importParser = B("导入解析模式", ImportCustomParser);
         importParser.Name = "ImportCustomParser";
         importParser.Width = 190;
         parserModeRow.Controls.Add(importParser);
         Button exportParserTemplate = B("导出解析模板", ExportCustomParserTemplate);
         exportParserTemplate.Name = "ExportCustomParserTemplate";
         exportParserTemplate.Width = 190;
         parserModeRow.Controls.Add(exportParserTemplate);
         // The parser row goes into staging row 6, which later moves into the communication group.
         g.Controls.Add(parserIcon, 0, 6); g.Controls.Add(parserModeRow, 1, 6);
         AddRow(g, 7, "界面主题", themeBox);
         // Cursor controls need more room, so their row is raised to 120 px.
         g.Controls.Add(Caption("鼠标样式"), 0, 11); g.Controls.Add(CursorSettingsControls(), 1, 11); g.RowStyles[11].Height = 120;
         FlowLayoutPanel workspaceProfileRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
         Button exportWorkspace = B("保存工作区方案", ExportWorkspaceProfile),
            importWorkspace = B("加载工作区方案", ImportWorkspaceProfile);
         exportWorkspace.Width = importWorkspace.Width = 190;
         workspaceProfileRow.Controls.Add(exportWorkspace);
         workspaceProfileRow.Controls.Add(importWorkspace);
         g.Controls.Add(Caption("工作区方案"), 0, 8);
         g.Controls.Add(workspaceProfileRow, 1, 8);
         // The saved state is set before the handler is attached, so restoring it does not rewrite
         // the settings or the top status text.
         alertsEnabledBox.Checked = savedAlertsEnabled;
         alertsEnabledBox.Font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold);
         alertsEnabledBox.CheckedChanged += delegate
         {
            // Each toggle persists the flag at once and switches the two-line top alert status
            // text.
            savedAlertsEnabled = alertsEnabledBox.Checked;
            topAlertStatus.Text = alertsEnabledBox.Checked ? "告警\r\n正常" : "告警\r\n关闭";
            SaveNamingSettings();
         };
         // Both alert checkboxes are drawn as fixed 242×46 toggle buttons. The "settings-button"
         // tag makes the later font pass give them a 12 pt bold font.
         foreach (CheckBox alertControl in new[] { alertsEnabledBox, alertSoundEnabledBox })
         {
            alertControl.Appearance = Appearance.Button;
            alertControl.AutoSize = false;
            alertControl.Size = new Size(242, 46);
            alertControl.Tag = "settings-button";
            alertControl.Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold);
            alertControl.Margin = new Padding(3, 3, 8, 3);
         }
         alertSoundEnabledBox.Checked = savedAlertSoundEnabled;
         // The sound toggle is restored before its handler is attached, the same as the alert
         // toggle.
         alertSoundEnabledBox.CheckedChanged += delegate { savedAlertSoundEnabled = alertSoundEnabledBox.Checked; SaveNamingSettings(); };
         FlowLayoutPanel alertToolRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
         alertToolRow.Controls.Add(alertsEnabledBox);
         alertToolRow.Controls.Add(alertSoundEnabledBox);
         Button viewAlertsButton = B("查看事件告警", OpenAlertViewer);
         viewAlertsButton.Width = 155;
         Button alertGuideButton = B("告警使用说明", ShowAlertGuide);
         alertGuideButton.Width = 155;
         Button importAlertTemplateButton = B("导入告警模板", ImportAlertTemplate);
         importAlertTemplateButton.Width = 175;
         Button exportAlertTemplateButton = B("导出告警模板", ExportAlertTemplate);
         exportAlertTemplateButton.Width = 175;
         alertToolRow.Controls.Add(viewAlertsButton); alertToolRow.Controls.Add(alertGuideButton); alertToolRow.Controls.Add(importAlertTemplateButton); alertToolRow.Controls.Add(exportAlertTemplateButton);
         // Row 9 is the 129 px row, tall enough for this wrapping row of two toggles and four
         // buttons.
         g.Controls.Add(Caption("告警与低频工具"), 0, 9);
         g.Controls.Add(alertToolRow, 1, 9);
         FlowLayoutPanel toolRow = new FlowLayoutPanel { Dock = DockStyle.Fill };
         Button protocol = B("导出该通讯协议", ExportAllProtocols);
         Button example = B("导出示例代码", ExportBoardExample);
         protocol.Width = 210;
         example.Width = 190;
         toolRow.Controls.Add(protocol);
         toolRow.Controls.Add(example);
         g.Controls.Add(Caption("协议与示例"), 0, 10);
         g.Controls.Add(toolRow, 1, 10);
         // Naming form rows: template (160 px, multiline), custom parameters, live preview and
         // action buttons. The heights of rows 1 and 3 are recomputed in the category layout.
         TableLayoutPanel namingForm = new TableLayoutPanel { ColumnCount = 2, RowCount = 4, BackColor = Color.FromArgb(7, 34, 53), Padding = new Padding(10) };
         namingForm.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 205));
         namingForm.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
         namingForm.RowStyles.Add(new RowStyle(SizeType.Absolute, 160));
         namingForm.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
         namingForm.RowStyles.Add(new RowStyle(SizeType.Absolute, 55));
         namingForm.RowStyles.Add(new RowStyle(SizeType.Absolute, 73));
         namingTemplate.Dock = DockStyle.Fill; namingTemplate.Font = new Font("Microsoft YaHei UI", 10.5f); namingTemplate.Multiline = true; namingTemplate.WordWrap = true;
         namingTemplate.ScrollBars = ScrollBars.Vertical;
         namingParameters.Dock = DockStyle.Fill; namingParameters.Font = new Font("Microsoft YaHei UI", 10.5f);
         namingPreview.AutoSize = false; namingPreview.Dock = DockStyle.Fill; namingPreview.TextAlign = ContentAlignment.MiddleLeft; namingPreview.AutoEllipsis = true;
         Button namingGuide = B("查看完整命名说明", delegate {
            ShowLargeMessage("文件命名参数", "一、填写方法\r\n在“命名格式”中输入普通文字，并用半角花括号包围串口参数表里的完整英文名，例如：\r\nP-Kp{Kp_att_pitch}_Kd{Kd_att_pitch}__R-Kp{Kp_att_roll}_Kd{Kd_att_roll}__N{n}\r\n模板不需要填写 .csv、.wrw 或 .png 扩展名，保存时会根据文件类型自动添加。\r\n\r\n二、时间、类别和实验序号\r\n{date} = 日期，格式 yyyyMMdd，例如 20260726。\r\n{time} = 时间，格式 HHmmss，例如 123554。\r\n{datetime} = 日期和时间，格式 yyyyMMdd_HHmmss。\r\n{type} = 本次输出类别，例如真实数据、真实波形、仿真数据、仿真波形、分析指标、飞行报告或飞行路径。\r\n{n} = 同组实验序号，从 1 开始；文件已存在时自动尝试 2、3……。即使模板未写 {n}，重名时也会自动追加 _N2、_N3。\r\n\r\n三、串口参数表参数\r\n现有 PID 参数可使用：{Kp_att_pitch}、{Kd_att_pitch}、{Kp_att_roll}、{Kd_att_roll}。\r\n花括号内的文字必须与“串口通讯”参数表的英文参数名一致，程序会自动提取该行当前值。以后新增任何参数后，无需修改程序代码，即可直接在模板中使用 {新增参数英文名}。\r\n参数表修改或收到 PARAM 回传后，命名结果立即同步，与指令是否发送成功无关。旧版 R_Kp、P_Kp 等简称仍可解析，但新模板建议统一使用完整英文名。\r\n\r\n四、自定义参数\r\n在“自定义参数”中使用 名称=值；名称=值 的格式，可用分号或换行分隔，例如：\r\nProject=WR-01; Program=LQR; Wind=Low\r\n随后可在模板中使用 {Project}、{Program}、{Wind}。名称必须以英文字母开头，只能包含字母、数字和下划线，最长 32 个字符；参数名称不区分大小写。\r\n\r\n五、错误与安全处理\r\n未定义的参数会显示为 UNSET-参数名，便于立即发现拼写错误。\r\nWindows 文件名禁止的字符会替换成下划线；首尾空格和句点会删除；最终基础文件名最长 180 个字符。\r\n页面中的“命名预览”会实时显示结果。每次导出仍会打开保存对话框，可在保存前修改最终名称和位置。\r\n\r\n六、推荐示例\r\n现有 PID：P-Kp{Kp_att_pitch}_Kd{Kd_att_pitch}__R-Kp{Kp_att_roll}_Kd{Kd_att_roll}__N{n}\r\n项目分类：{Project}_{Program}_{date}_{type}_N{n}\r\n简洁格式：{datetime}_{type}_N{n}");
         });
         namingGuide.Width = 360; namingGuide.MinimumSize = new Size(0, 46); namingGuide.Height = 46;
         namingGuide.Margin = new Padding(5, 3, 5, 3);
         namingGuide.Padding = new Padding(10, 0, 10, 0);
         namingGuide.Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold);
         namingForm.Controls.Add(Caption("命名格式"), 0, 0); namingForm.Controls.Add(namingTemplate, 1, 0);
         namingForm.Controls.Add(Caption("自定义参数"), 0, 1); namingForm.Controls.Add(namingParameters, 1, 1);
         namingForm.Controls.Add(Caption("即时预览"), 0, 2); namingForm.Controls.Add(namingPreview, 1, 2);
         FlowLayoutPanel namingActions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
         Button batchParameters = B("按参数表批量编辑", delegate { ShowParameterNamingEditor(); });
         batchParameters.Name = "BatchParameterNaming";
         batchParameters.Size = new Size(250, 52);
         namingActions.Controls.Add(batchParameters);
         namingActions.Controls.Add(namingGuide);
         namingForm.Controls.Add(namingActions, 1, 3);
         // Each edit is saved off the message thread; a later edit supersedes an earlier write.
         namingTemplate.TextChanged += delegate { UpdateNamingPreview(); SaveAnimationPreferencesAsync(); };
         namingParameters.TextChanged += delegate { UpdateNamingPreview(); SaveAnimationPreferencesAsync(); };
         // Fills the preview once at build time, before any edit has fired TextChanged.
         UpdateNamingPreview();
         Panel metrics = new Panel { BackColor = Color.FromArgb(10, 32, 52) };
         Label mh = L("数据分析显示项目", 12, cyan);
         Button formulaGuide = B("导出计算公式与编译说明", ExportAnalysisFormulaGuide);
         formulaGuide.Width = 245;
         formulaGuide.Height = 42;
         analysisVisibility.BackColor = ThemePalette.GridBgDark; analysisVisibility.ForeColor = Color.White;
         analysisVisibility.CheckOnClick = true; analysisVisibility.Font = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold);
         analysisVisibility.ItemHeight = 46;
         StationScrollReplacement.HideVerticalBar(analysisVisibility, lightThemeActive);
         // One checklist item per metric grid column, checked by default. The header text is cut
         // at the first '(' to drop the unit, so "Apogee(m)" becomes "Apogee". A '(' at index 0 is
         // left in place, because the cut needs index > 0.
         foreach (DataGridViewColumn column in metricGrid.Columns)
         {
            string label = column.HeaderText;
            int unitStart = label.IndexOf('(');
            if (unitStart > 0) label = label.Substring(0, unitStart);
            analysisVisibility.Items.Add(label, true);
         }
         // The saved value is a comma list matched to items by position. Only "1" means checked.
         // For example, "1,0,1" checks items 0 and 2 and clears item 1. Items beyond the list
         // length keep their default checked state, and extra entries are ignored.
         if (!string.IsNullOrEmpty(savedAnalysisVisibility))
         {
            string[] values = savedAnalysisVisibility.Split(',');
            for (int item = 0; item < analysisVisibility.Items.Count && item < values.Length; item++) analysisVisibility.SetItemChecked(item, values[item] == "1");
         }
         // ItemCheck fires before the item's check state changes. BeginInvoke defers the update
         // and the save until the new state is in place.
         analysisVisibility.ItemCheck += delegate { BeginInvoke(new MethodInvoker(delegate { UpdateAnalysisVisibility(); SaveNamingSettings(); })); };

         metrics.Controls.Add(mh); metrics.Controls.Add(formulaGuide); metrics.Controls.Add(analysisVisibility);
         Panel users = new Panel { BackColor = Color.FromArgb(10, 32, 52) };
         Label uh = L("12 路用户自定义数据（前 6 路 F1～F6 保持兼容，新增 F7～FC）", 12, cyan);
         users.Controls.Add(uh);
         // Six columns form two side-by-side halves of (use, frame code, name). Row 0 is the
         // header, and rows 1–6 each hold one channel per half.
         TableLayoutPanel userForm = new TableLayoutPanel { Name = "UserDataSettingsGrid", ColumnCount = 6, RowCount = 7 };
         userForm.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88)); userForm.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 116)); userForm.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
         userForm.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88)); userForm.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 116)); userForm.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
         for (int row = 0; row < 7; row++) userForm.RowStyles.Add(new RowStyle(SizeType.Absolute, row == 0 ? 44 : 47));
         userForm.Controls.Add(Caption("使用"), 0, 0); userForm.Controls.Add(Caption("ANO帧"), 1, 0); userForm.Controls.Add(Caption("显示名称"), 2, 0);
         userForm.Controls.Add(Caption("使用"), 3, 0); userForm.Controls.Add(Caption("ANO帧"), 4, 0); userForm.Controls.Add(Caption("显示名称"), 5, 0);
         // At this point only the six header captions are in the grid, so only they are centred
         // and filled.
         foreach (Label cell in userForm.Controls.OfType<Label>()) { cell.AutoSize = false; cell.Dock = DockStyle.Fill; cell.TextAlign = ContentAlignment.MiddleCenter; cell.Margin = new Padding(4); }
         for (int index = 0; index < 12; index++)
         {
            // Channels 0–5 fill the left half (column base 0) and channels 6–11 fill the right
            // half (column base 3). For example, index 7 maps to column base 3, row 2, with the
            // caption 0xF8.
            int gridColumnBase = (index / 6) * 3;
            int row = (index % 6) + 1;
            userDataEnabled[index].AutoSize = false; userDataEnabled[index].Dock = DockStyle.Fill; userDataEnabled[index].Margin = new Padding(4);
            userForm.Controls.Add(userDataEnabled[index], gridColumnBase, row);
            userForm.Controls.Add(Caption("0x" + (0xF1 + index).ToString("X2")), gridColumnBase + 1, row);
            userDataNames[index].Anchor = AnchorStyles.Left | AnchorStyles.Right; userForm.Controls.Add(userDataNames[index], gridColumnBase + 2, row);
            // Toggling a channel rebuilds both curve pickers, so a disabled channel's curves are
            // refreshed out of them, and then saves.
            userDataEnabled[index].CheckedChanged += delegate { RefreshWaveCurveChoices(); RefreshWaveCompareCurveChoices(); SaveNamingSettings(); };
            userDataNames[index].TextChanged += delegate {
                // Edits made while recorded names are being applied are ignored. Other edits mark
                // the names dirty and restart the timer, so a burst of typing leads to one delayed
                // refresh.
                if (applyingRecordedNames) return;
                userNamesDirty = true;
                userNameRefreshTimer.Stop();
                userNameRefreshTimer.Start();
            };
            // Leaving the box flushes the names at once instead of waiting for the timer.
            userDataNames[index].Leave += delegate { FlushUserDataNames(); };
         }
         users.Controls.Add(userForm);
         uh.Text = "用户自定义数据 · 12 路";
         uh.Tag = mh.Tag = "settings-heading";
         ThemedTabControl categories = new ThemedTabControl
         {
            MinimalChrome = true,
            Name = "SettingsCategories",
            Font = new Font("Microsoft YaHei UI", 11, FontStyle.Bold),
            DrawMode = TabDrawMode.OwnerDrawFixed,
            SizeMode = TabSizeMode.Fixed,
            ItemSize = new Size(168, 48)
         };
         // Tabs are owner-drawn at a fixed 168×48 size through the shared tab painter.
         categories.DrawItem += delegate(object sender, DrawItemEventArgs e) { DrawUnifiedTab(categories, e, cyan); };

         startupAnimationBox.Font = new Font("Microsoft YaHei UI", 12);
         startupAnimationBox.MinimumSize = new Size(280, 46);
         startupAnimationBox.Margin = new Padding(3, 3, 3, 8);
         startupAnimationBox.CheckedChanged += StartupAnimationPreferenceChanged;
         // The staging grid grows to 15 rows. The three new 76 px rows, 12 to 14, hold animation,
         // wheel and command-button settings.
         g.RowCount = 15;
         g.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
         g.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
         g.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
         g.Controls.Add(Caption("动画与动效"), 0, 12);
         g.Controls.Add(CreateAnimationSettingsControls(), 1, 12);
         g.Controls.Add(Caption("滚轮操作"), 0, 13);
         g.Controls.Add(CreateChoiceWheelPreferenceButton(), 1, 13);
         FlowLayoutPanel commandButtonRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
         Button commandButtonEditor = B("设置发送命令按钮", ShowCommandButtonEditor);
         commandButtonEditor.Name = "ConfigureCommandButtons";
         commandButtonEditor.Width = 245;
         commandButtonRow.Controls.Add(commandButtonEditor);
         g.Controls.Add(Caption("发送命令按钮"), 0, 14);
         g.Controls.Add(commandButtonRow, 1, 14);
         // The common group takes staging rows 7, 12, 13, 11 and 8: theme, animation, wheel,
         // cursor and workspace profiles.
         TableLayoutPanel commonRows = MoveSettingsRows(g, new[] { 7, 12, 13, 11, 8 });
         commonRows.Name = "SettingsCommonRows";
         // Common rows are scaled by 1.25 and rounded up, so 61 px becomes 77, 76 becomes 95, and
         // the 120 px cursor row becomes 150.
         foreach (RowStyle row in commonRows.RowStyles) row.Height = (float)Math.Ceiling(row.Height * 1.25);
         // All 15 staging indexes, 0–14, are covered by these three calls.
         TableLayoutPanel modelRows = MoveSettingsRows(g, new[] { 0, 1, 2, 3, 4, 5 });
         TableLayoutPanel communicationRows = MoveSettingsRows(g, new[] { 6, 14, 9, 10 });
         modelRows.Name = "SettingsComputationRows";
         communicationRows.Name = "SettingsCommunicationRows";
         foreach (TableLayoutPanel rows in new[] { modelRows, communicationRows })
            foreach (RowStyle row in rows.RowStyles) row.Height = Math.Max(78, row.Height);
         Label namingSection = L("文件命名", 11, cyan);
         namingSection.Tag = "settings-heading";
         Label communicationSection = L("通讯与告警", 11, cyan);
         communicationSection.Tag = "settings-heading";
         AddSettingsCategory(categories, "常用与文件",
            new Control[] { storage, commonRows, namingSection, namingForm }, delegate(int width)
         {
            // Storage is fixed at 209 px. The common rows start at y 221, and the value added to
            // 221 is used as the group's height. The naming heading sits 27 px below that group.
            storage.SetBounds(0, 0, width, 209);
            int commonTop = 221 + LayoutSettingsGroup(commonRows, 221, width) + 27;
            namingSection.SetBounds(14, commonTop, width - 28, 30);
            // The parameters row follows the box's preferred height plus 32, at least 72 px. The
            // actions row follows how tall the wrapped buttons become in the width left beside the
            // 205 px caption column, at least 73 px.
            namingForm.RowStyles[1].Height = Math.Max(72, namingParameters.PreferredHeight + 32);
            namingForm.RowStyles[3].Height = Math.Max(73, FlowContentHeight(namingActions, Math.Max(1, width - 225)) + 12);
            // The naming form's height is the sum of its row heights plus vertical padding. For
            // example, 160+72+55+73 = 360, plus 20, gives 380. The returned content height adds a
            // 24 px bottom margin.
            int namingHeight = (int)Math.Ceiling(namingForm.RowStyles.Cast<RowStyle>().Sum(row => row.Height)) + namingForm.Padding.Vertical;
            namingForm.SetBounds(0, commonTop + 45, width, namingHeight);
            return namingForm.Bottom + 24;
         });
         AddSettingsCategory(categories, "计算与通讯",
            new Control[] { modelRows, communicationSection, communicationRows }, delegate(int width)
         {
            // Computation rows start at the top. The communication heading is placed 18 px below
            // them, and the communication rows start 36 px below that point. The returned height
            // adds 16 px beneath the rows.
            int modelBottom = LayoutSettingsGroup(modelRows, 0, width) + 18;
            communicationSection.SetBounds(14, modelBottom, width - 28, 30);
            return modelBottom + 52 + LayoutSettingsGroup(communicationRows, modelBottom + 36, width);
         });
         // PWM naming only applies to the extended parser mode.
         Panel pwmNaming = PwmNamingSettings();
         pwmNamingSettingsPanel = pwmNaming;
         // Initial visibility follows the saved parser mode. The tab layout re-checks it on every
         // pass.
         pwmNaming.Visible = savedParserMode == "extended";
         AddSettingsCategory(categories, "数据与分析",
            new Control[] { users, metrics, pwmNaming }, delegate(int width)
         {
            // At 1000 px or wider, the user grid and metrics sit side by side. For example, at
            // width 1200 the grid is (1200-18)×0.6 ≈ 709 px and metrics start at 727 with a width
            // of 473. Narrower widths stack them at full width.
            bool wideData = width >= 1000;
            int gridWidth = wideData
               ? (int)((width - 18) * 0.6)
               : width;
            // Every channel row takes the tallest name box's preferred height plus 24, at least
            // 47. For example, 27 gives 51 px, a 44+6×51 = 350 px grid, and a 438 px section.
            int inputRowHeight = Math.Max(47, userDataNames.Max(input => input.PreferredHeight) + 24);
            for (int row = 1; row < userForm.RowStyles.Count; row++) userForm.RowStyles[row].Height = inputRowHeight;
            int gridHeight = 44 + inputRowHeight * 6;
            int dataSectionHeight = gridHeight + 88;
            users.SetBounds(0, 0, gridWidth, dataSectionHeight);
            uh.SetBounds(16, 12, gridWidth - 32, 32);
            userForm.SetBounds(16, 60, gridWidth - 32, gridHeight);
            int metricsLeft = wideData ? gridWidth + 18 : 0;
            int metricsWidth = wideData ? width - gridWidth - 18 : width;
            analysisVisibility.IntegralHeight = false;
            // The list is tall enough for every item at the larger of ItemHeight or font height +
            // 8, at least 350 px. It also covers the list's own pixel extent plus 16. The 130 px
            // added to it covers the heading, the formula button and the margins above and below
            // the list.
            int listHeight = Math.Max(350, analysisVisibility.Items.Count * Math.Max(analysisVisibility.ItemHeight, analysisVisibility.Font.Height + 8) + 8);
            listHeight = Math.Max(listHeight, ((IStationPixelList)analysisVisibility).PixelExtent + 16);
            int metricsHeight = listHeight + 130;
            metrics.SetBounds(metricsLeft, wideData ? 0 : dataSectionHeight + 18,
               metricsWidth, metricsHeight);
            mh.SetBounds(16, 12, metricsWidth - 32, 32);
            formulaGuide.SetBounds(16, 54, Math.Min(300, metricsWidth - 32), 44);
            analysisVisibility.SetBounds(16, 114, metricsWidth - 32, listHeight);
            int dataContentBottom = (wideData
               ? Math.Max(dataSectionHeight, metricsHeight)
               : dataSectionHeight + 18 + metricsHeight) + 20;
            // PWM naming appears only in the extended parser mode. Otherwise the data content ends
            // at the metrics.
            if (savedParserMode != "extended")
            {
               pwmNaming.Visible = false;
               return dataContentBottom;
            }
            pwmNaming.Visible = true;
            int pwmWidth = gridWidth;
            // The PWM panel matches the grid's width and gets taller when narrow. A 709 px grid,
            // under 720, gives 310 px.
            int pwmHeight = pwmWidth >= 720 ? 210 : 310;
            pwmNaming.SetBounds(0, dataContentBottom, pwmWidth, pwmHeight);
            return dataContentBottom + pwmHeight + 20;
         });
         // The staging grid is disposed here. Any control still parented to it would be disposed
         // with it.
         g.Dispose();

         foreach (Control control in AllControls(categories))
         {
            if (control is Label || control is TextBox || control is CheckBox || control is ComboBox)
            {
               // Labels, text boxes, checkboxes and combo boxes are raised to at least 12 pt,
               // keeping their family and style. The resulting size is recorded as the control's
               // base font size.
               control.Font = new Font(control.Font.FontFamily, Math.Max(12, control.Font.Size), control.Font.Style);
               baseFontSizes[control] = control.Font.Size;
            }
            Button settingsButton = control as Button;
            if (settingsButton != null)
            {
               // Every settings button gets the "settings-button" tag and a bold font of at least
               // 12 pt. Its size is recorded both as a base font size and as a design size.
               settingsButton.Tag = "settings-button";
               settingsButton.Font = new Font("Microsoft YaHei UI", Math.Max(12, settingsButton.Font.Size), FontStyle.Bold);
               baseFontSizes[settingsButton] = settingsButton.Font.Size;
               buttonDesignFontSizes[settingsButton] = settingsButton.Font.Size;
            }
            // The two alert toggles, tagged earlier, are reset to 12 pt bold in the same font as
            // the buttons.
            if (control is CheckBox && Convert.ToString(control.Tag) == "settings-button") control.Font = new Font("Microsoft YaHei UI", 12, FontStyle.Bold);
         }
         // Put every settings text input into a framed panel.
         foreach (TableLayoutPanel spec in new[] { namingForm, userForm })
            foreach (TextBox input in spec.Controls.OfType<TextBox>().ToArray())
            {
               // The cell is read before the input is removed, because the position cannot be
               // found after removal.
               TableLayoutPanelCellPosition position = spec.GetPositionFromControl(input);
               SettingsFieldPanel frame = new SettingsFieldPanel
               {
                  Name = input == namingParameters ? "NamingParametersFrame" : "SettingsTextFrame",
                  Dock = DockStyle.Fill,
                  Margin = spec == userForm ? new Padding(4, 3, 4, 3) : new Padding(4, 6, 4, 6)
               };
               spec.Controls.Remove(input);
               spec.Controls.Add(frame, position.Column, position.Row);
               frame.Controls.Add(input);
               input.BorderStyle = BorderStyle.None;
               // The multiline template fills its frame. Single-line inputs are placed by hand, 12
               // px in from each side and centred vertically with at least 8 px at the top. A 47
               // px frame with a preferred height of 27 gives a top of 10.
               input.Dock = input.Multiline ? DockStyle.Fill : DockStyle.None;
               Action positionInput = delegate
               {
                  if (!input.Multiline) input.SetBounds(12, Math.Max(8, (frame.Height - input.PreferredHeight) / 2), Math.Max(20, frame.Width - 24), input.PreferredHeight);
               };
               frame.Resize += delegate { positionInput(); };
               input.FontChanged += delegate { positionInput(); };
               // The frame repaints whenever focus enters or leaves its input, so it can show the
               // change in focus.
               input.Enter += delegate { frame.Invalidate(); };
               input.Leave += delegate { frame.Invalidate(); };
               // Places the input once now, since the frame may not resize again before it is
               // shown.
               positionInput();
            }
         p.Controls.Add(categories);
         MethodInvoker layout = delegate
         {
            // The tab control fills the page with a 12 px margin but never shrinks below 860×300.
            // Each page resize runs this again.
            categories.SetBounds(12, 8, Math.Max(860, PageWidth(p) - 24), Math.Max(300, PageHeight(p) - 20));
         };
         p.Resize += delegate { layout(); };
         layout();
         return p;
      }
   }
}
