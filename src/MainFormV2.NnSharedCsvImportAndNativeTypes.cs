/*
 * Imports a CSV file into the neural-network shared dataset library after the user picks a time
 * column, its unit, and the input and output columns in a modal dialog. Only the header line is
 * read here. NnParseCsvLine splits it, and the chosen indices, the time scale and the file path go
 * to NnImportCsvFile, which runs through StationDiagnostics.Run while the import button shows a
 * busy state. On success the dataset list, train sets, train columns and train summary are
 * refreshed in that order. The file also declares several field-only structs and a callback
 * delegate type.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// This method is async void, so every failure path shows a message box and returns rather
        /// than throwing. The dialog's lambdas write into the local index lists, timeIndex and
        /// timeScale, and these are read after the dialog closes.
        /// </summary>
        private async void NnImportSharedCsv()
        {
            OpenFileDialog open = new OpenFileDialog();
            open.Filter = "CSV 数据|*.csv";
            open.Title = "导入 CSV 到神经网络共享数据集库";
            if (open.ShowDialog(this) != DialogResult.OK) return;
            string headerLine;
            // Only the first line is read. The true flag lets a byte-order mark override UTF-8. A
            // read failure is logged and reported before anything else runs.
            try { using (StreamReader reader = new StreamReader(open.FileName, Encoding.UTF8, true)) headerLine = reader.ReadLine(); }
            catch (Exception ex) { StationDiagnostics.RecordException("神经网络操作", ex); StationMessageBox.Show("导入 CSV 失败：" + ex.Message, Text); return; }
            // An empty file yields a null line, which this check also rejects.
            if (string.IsNullOrWhiteSpace(headerLine)) { StationMessageBox.Show("CSV 文件没有表头。", Text); return; }
            List<string> headers = NnParseCsvLine(headerLine);
            // At least two header cells are required: one for time and one for data.
            if (headers.Count < 2) { StationMessageBox.Show("CSV 至少需要时间列和一个数据列。", Text); return; }
            // The time column is chosen in three steps. An exact, trimmed, case-insensitive "time"
            // wins first, then any header containing "time" or "时间", and otherwise column 0.
            // Example: for headers "id, time_ms, alt" the exact test fails and the second test
            // picks index 1.
            int timeIndex = headers.FindIndex(x => string.Equals(x.Trim(), "time", StringComparison.OrdinalIgnoreCase));
            if (timeIndex < 0) timeIndex = headers.FindIndex(x => x.IndexOf("time", StringComparison.OrdinalIgnoreCase) >= 0 || x.Contains("时间"));
            if (timeIndex < 0) timeIndex = 0;
            List<int> inputIndices = new List<int>();
            List<int> outputIndices = new List<int>();
            double timeScale = 1;
            using (Form dialog = new StationForm { Text = "选择 CSV 训练列", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(900, 650), MinimumSize = new Size(760, 560), BackColor = Color.FromArgb(5, 19, 31), ForeColor = Color.White })
            {
                Label intro = new Label { Text = "选择时间列，并分别勾选要加入训练集的输入列与输出列。原始列名会保留为界面显示名，数据存入共享库后可被所有模型调用。", AutoSize = false, ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 12f), TextAlign = ContentAlignment.MiddleLeft };
                ComboBox timeBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Microsoft YaHei UI", 12f) };
                ComboBox unitBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Microsoft YaHei UI", 12f) };
                timeBox.Items.AddRange(headers.Cast<object>().ToArray());
                timeBox.SelectedIndex = timeIndex;
                unitBox.Items.AddRange(new object[] { "秒 (s)", "毫秒 (ms)" });
                // The unit is guessed from the detected header. "time_ms" contains "ms", so
                // milliseconds (item 1) is preselected; any other header starts on seconds.
                unitBox.SelectedIndex = headers[timeIndex].IndexOf("ms", StringComparison.OrdinalIgnoreCase) < 0 ? 0 : 1;
                CheckedListBox inputs = new StationCheckedListBox { CheckOnClick = true, Font = new Font("Microsoft YaHei UI", 12f), BackColor = Color.FromArgb(9, 29, 47), ForeColor = Color.White };
                CheckedListBox outputs = new StationCheckedListBox { CheckOnClick = true, Font = new Font("Microsoft YaHei UI", 12f), BackColor = Color.FromArgb(9, 29, 47), ForeColor = Color.White };
                // Every column starts checked as an input except the detected time column; no
                // output column starts checked.
                for (int i = 0; i < headers.Count; i++)
                {
                    inputs.Items.Add(headers[i], i != timeIndex);
                    outputs.Items.Add(headers[i], false);
                }
                Label timeLabel = new Label { Text = "时间列", AutoSize = false, ForeColor = Color.LightBlue, Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
                Label inputLabel = new Label { Text = "输入列（可多选）", AutoSize = false, ForeColor = Color.LightBlue, Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
                Label outputLabel = new Label { Text = "输出列（至少一列）", AutoSize = false, ForeColor = Color.LightBlue, Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
                Button ok = B("", null);
                Button cancel = B("", null);
                ok.Width = 180;
                cancel.Width = 120;
                ok.Click += (sender, e) =>
                {
                    // Indices are recomputed against the time column selected now, which may
                    // differ from the detected one, and that column is dropped from both lists. A
                    // column may still be checked as both input and output.
                    inputIndices = Enumerable.Range(0, inputs.Items.Count).Where(i => inputs.GetItemChecked(i) && i != timeBox.SelectedIndex).ToList();
                    outputIndices = Enumerable.Range(0, outputs.Items.Count).Where(i => outputs.GetItemChecked(i) && i != timeBox.SelectedIndex).ToList();
                    // Returning without setting DialogResult keeps the modal dialog open so the
                    // user can correct the selection.
                    if (inputIndices.Count == 0) { StationMessageBox.Show("请至少勾选一个输入列。", Text); return; }
                    if (outputIndices.Count == 0) { StationMessageBox.Show("请至少勾选一个输出列。", Text); return; }
                    // timeIndex and timeScale are written only after both checks pass, so a
                    // cancelled dialog leaves the detected values untouched and the import is
                    // never reached.
                    timeIndex = timeBox.SelectedIndex;
                    // 0.001 is the seconds-per-millisecond factor handed on to NnImportCsvFile.
                    timeScale = unitBox.SelectedIndex == 1 ? 0.001 : 1;
                    dialog.DialogResult = DialogResult.OK;
                };
                cancel.Click += (sender, e) => { dialog.DialogResult = DialogResult.Cancel; };
                dialog.Controls.AddRange(new Control[] { intro, timeLabel, timeBox, unitBox, inputLabel, outputLabel, inputs, outputs, ok, cancel });
                MethodInvoker layout = () =>
                {
                    int width = dialog.ClientSize.Width, height = dialog.ClientSize.Height, gap = 16;
                    // The two list columns split the width left after 20 px margins, 8 px of slack
                    // and one gap. At the default width of 900, (900 - 48 - 16) / 2 = 418, so the
                    // outputs column starts at 20 + 418 + 16 = 454.
                    int column = (width - 48 - gap) / 2;
                    intro.SetBounds(20, 14, width - 40, 48);
                    timeLabel.SetBounds(20, 68, 90, 32);
                    timeBox.SetBounds(112, 68, Math.Max(220, width - 360), 34);
                    unitBox.SetBounds(width - 232, 68, 212, 34);
                    inputLabel.SetBounds(20, 112, column, 32);
                    outputLabel.SetBounds(20 + column + gap, 112, column, 32);
                    // Lists keep a height of at least 280. At 650 px they get 650 - 216 = 434 and
                    // end at 580, above the buttons at 594.
                    inputs.SetBounds(20, 146, column, Math.Max(280, height - 216));
                    outputs.SetBounds(20 + column + gap, 146, column, Math.Max(280, height - 216));
                    ok.SetBounds(width - 330, height - 56, 180, 42);
                    cancel.SetBounds(width - 140, height - 56, 120, 42);
                };
                dialog.Resize += (sender, e) => layout();
                // Running the layout once before showing gives every control bounds; the Resize
                // handler then repeats it.
                layout();
                ApplyThemeToControl(dialog, lightThemeActive);
                // Cancel or close returns here, and the using block disposes the dialog on every
                // path.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
            }
            // The button stays disabled while the import is awaited so a second import can't
            // start. The finally block re-enables it even when the import throws.
            nnImportCsv.Enabled = false;
            SetButtonState(nnImportCsv, "busy");
            try
            {
                try
                {
                    // NnImportCsvFile reopens the file by path and receives the header list parsed
                    // above together with the chosen indices and the time scale.
                    NnCsvImportResult result = await StationDiagnostics.Run<NnCsvImportResult>(() => NnImportCsvFile(open.FileName, headers, timeIndex, timeScale, inputIndices, outputIndices, null), "NnImportSharedCsv");
                    // The lists are refreshed only after a successful import, so the new dataset
                    // shows up in every view of the shared library.
                    NnRefreshDatasetList();
                    NnRefreshTrainSets();
                    NnPopulateTrainColumns();
                    NnRefreshTrainSummary();
                    ShowSuccessNotice("CSV 已导入共享库：" + result.Name + "（" + result.Rows + " 行），现在可在任意模型的训练页勾选使用。");
                }
                catch (Exception ex)
                {
                    StationDiagnostics.RecordException("神经网络操作", ex);
                    StationMessageBox.Show("导入 CSV 失败：" + ex.Message, Text);
                }
            }
            finally
            {
                nnImportCsv.Enabled = true;
                SetButtonState(nnImportCsv, "normal");
            }
        }

        /// <summary>
        /// With default sequential struct layout, field order and types define the memory layout.
        /// Reordering these fields, or switching a field between int and uint, changes the bytes
        /// seen by anything that reads the struct as raw memory.
        /// </summary>
        private struct CaptureParameters
        {
            public uint RequestMicrosecondsPerFrame;
            public int MakeUserHitOkToCapture;
            public uint PercentDropForError;
            public int Yield;
            public uint IndexSize;
            public uint ChunkGranularity;
            public int UsingDosMemory;
            public uint VideoBuffersRequested;
            public int CaptureAudio;
            public uint AudioBuffersRequested;
            public uint AbortVirtualKey;
            public int AbortLeftMouse;
            public int AbortRightMouse;
            public int LimitEnabled;
            public uint TimeLimitSeconds;
            public int MciControl;
            public int StepMciDevice;
            public uint MciStartTime;
            public uint MciStopTime;
            public int StepCaptureAt2x;
            public uint StepCaptureAverageFrames;
            public uint AudioBufferSize;
            public int DisableWriteCache;
            public uint AvStreamMaster;
        }

        /// <summary>
        /// This struct embeds two ChoiceRect values inline, followed by three IntPtr handles, so
        /// its total size depends on pointer width.
        /// </summary>
        private struct ChoiceInfo
        {
            public int Size;
            public ChoiceRect Item;
            public ChoiceRect Button;
            public int State;
            public IntPtr Combo;
            public IntPtr Edit;
            public IntPtr List;
        }

        private struct ChoiceRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        private delegate bool EnumWindowProc(IntPtr handle, IntPtr parameter);

        /// <summary>
        /// Two device-context handles and two rectangles come before the Start/End pair, so this
        /// layout also varies with pointer width.
        /// </summary>
        private struct FormulaPrintRange
        {
            internal IntPtr Dc;
            internal IntPtr TargetDc;
            internal FormulaPrintRect Area;
            internal FormulaPrintRect Page;
            internal int Start;
            internal int End;
        }

        private struct FormulaPrintRect
        {
            internal int Left;
            internal int Top;
            internal int Right;
            internal int Bottom;
        }

        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
