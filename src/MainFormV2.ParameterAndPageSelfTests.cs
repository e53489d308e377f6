/*
 * Self-tests for the main form that drive real controls, return true only if every check passes,
 * and save screenshots and diagnostics into a given directory. The parameter workflow test drives
 * the board parameter grid and its colour, order and preview dialogs, and round-trips parameter
 * schemes through build and parse. It restores the original scheme in a finally block. The
 * page-switch test squeezes the content area to zero size and cycles through the pages. The
 * telemetry test renders TelemetryStatusLabel at several scales and themes and compares pixels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Checks use valid &amp;= rather than early returns, so a failed step still lets later
        /// steps run and write their diagnostics and screenshots. An exception from any step leaves
        /// the method, but the finally block still restores the grid.
        /// </summary>
        private bool ParameterWorkflowSelfTest(string directory)
        {
            // The page is shown and messages pumped first so the grid is laid out;
            // GetCellDisplayRectangle returns an empty rectangle for cells that are not displayed.
            ShowPage("串口通讯", false);
            Application.DoEvents();
            // The scheme and row names are captured before anything is changed; the finally block
            // reapplies this scheme, and later order checks compare against these names.
            List<string> originalScheme = BuildParameterSchemeLines();
            bool valid = true;
            string[] originalNames = boardParameterGrid.Rows.Cast<DataGridViewRow>()
                .Select(row => Convert.ToString(row.Cells["Parameter"].Value))
                .ToArray();
            try
            {
                Rectangle first = boardParameterGrid.GetCellDisplayRectangle(
                    boardParameterGrid.Columns["Parameter"].Index, 0, false);
                // The page must not offer a send-all button with this text, and must offer the
                // shortcut-help button under this exact name and text.
                valid &= !AllControls(pages["串口通讯"]).OfType<Button>().Any(button => button.Text == "设置全部参数");
                valid &= AllControls(pages["串口通讯"]).OfType<Button>().Any(
                    button => button.Name == "ParameterShortcutHelp" && button.Text == "快捷键提示");
                Rectangle last = boardParameterGrid.GetCellDisplayRectangle(
                    boardParameterGrid.Columns["Parameter"].Index, 3, false);
                // The point is packed with y in the high 16 bits and x in the low bits. For
                // example, Top 22, Height 22 and Left 40 give y 33 and x 52, so the value is 33 <<
                // 16 | 52 = 2162740. The +12 keeps the point inside the cell, away from its left
                // border.
                IntPtr downperiod = new IntPtr(((first.Top + first.Height / 2) << 16) | (first.Left + 12));
                IntPtr hit = new IntPtr(((last.Top + last.Height / 2) << 16) | (last.Left + 12));
                // The down, move and release sequence, as labelled in pointerDebug, must leave a
                // drag selection from row 0 to row 3. The selection count and capture state after
                // each step are recorded so a failed drag can be diagnosed from the text file.
                SendMessage(boardParameterGrid.Handle, 0x0201, new IntPtr(1), downperiod);
                string pointerDebug = "down=" + SelectedBoardParameterRows().Count + "/" +
                    boardParameterGrid.Capture;
                SendMessage(boardParameterGrid.Handle, 0x0200, new IntPtr(1), hit);
                pointerDebug += "; move=" + SelectedBoardParameterRows().Count + "/" +
                    boardParameterGrid.Capture + "; size=" + boardParameterGrid.ClientSize +
                    "; hit=" + boardParameterGrid.HitTest(last.Left + 12,
                        last.Top + last.Height / 2).RowIndex;
                SendMessage(boardParameterGrid.Handle, 0x0202, IntPtr.Zero, hit);
                List<DataGridViewRow> dragged = SelectedBoardParameterRows();
                // WriteAllText starts the diagnostic file fresh on each run; the later writes
                // append to it.
                File.WriteAllText(Path.Combine(directory, "parameter-send-selection.txt"),
                    pointerDebug + "; start=" + first + "; end=" + last + "; selected=" +
                    string.Join(",", dragged.Select(row => row.Index)) + "; capture=" +
                    boardParameterGrid.Capture);
                valid &= dragged.Count == 4 && dragged.First().Index == 0 &&
                    dragged.Last().Index == 3;
                // Each of the four dragged rows must give exactly one command line of the form
                // "SET name=number". For example, "SET Kp=1.500" matches the pattern, while "SET
                // 1x=2" and "SET Kp=1e3" do not. The split of the CRLF-joined payload checks that
                // no command contains an embedded line break.
                List<string> commands = BuildAllBoardParameterCommands(dragged);
                string commandPayload = string.Join("\r\n", commands) + "\r\n";
                valid &= commands.Count == 4 && commandPayload.Split(
                    new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Length == 4 &&
                    commands.All(command => Regex.IsMatch(command, @"^SET [A-Za-z][A-Za-z0-9_]{0,63}=[+-]?\d+(\.\d+)?$"));

                // After SelectRange with these arguments, four rows are expected to be selected.
                boardParameterGrid.SelectRange(3, 1, new[] { true, false, false, false });
                valid &= SelectedBoardParameterRows().Count == 4;
                boardParameterGrid.CurrentCell = boardParameterGrid.Rows[0].Cells["Value"];
                boardParameterGrid.BeginEdit(true);
                TextBox value = boardParameterGrid.EditingControl as TextBox;
                // The Value editor must disable the input method, so only direct key input reaches
                // it.
                valid &= value.ImeMode == ImeMode.Disable;
                value.Text = "7.25";
                // Enter commits "7.25" and shows it with three decimals as "7.250", then moves to
                // row 1. The status must show that nothing has been sent yet.
                valid &= boardParameterGrid.SubmitParameterKey(Keys.Return, false) &&
                    boardParameterGrid.CurrentCell.RowIndex == 1 &&
                    Convert.ToString(boardParameterGrid.Rows[0].Cells["Value"].Value) == "7.250" &&
                    commandState.Text.Contains("未发送");
                // A second Enter on row 1 keeps the current cell on row 1 and leaves it in edit
                // mode, not moving to the next row.
                valid &= boardParameterGrid.SubmitParameterKey(Keys.Return, false) &&
                    boardParameterGrid.CurrentCell.RowIndex == 1 &&
                    boardParameterGrid.IsCurrentCellInEditMode;
                value = boardParameterGrid.EditingControl as TextBox;
                value.Text = "8.5";
                valid &= boardParameterGrid.SubmitParameterKey(Keys.Return, true) &&
                    boardParameterGrid.CurrentCell.RowIndex == 1 && commandState.Text.Contains("未发送");
                // The editor must reject each of these inputs and keep its previous text: a
                // letter, two decimal points, and a leading minus sign.
                boardParameterGrid.BeginEdit(true);
                value = boardParameterGrid.EditingControl as TextBox;
                string baselineText = value.Text;
                value.Text = "S";
                valid &= value.Text == baselineText;
                value.Text = "1.2.3";
                valid &= value.Text == baselineText;
                value.Text = "-9";
                valid &= value.Text == baselineText;
                File.AppendAllText(Path.Combine(directory, "parameter-send-selection.txt"),
                    "\r\nkeyboardValid=" + valid + "; expected=" + baselineText + "; actual=" + value.Text +
                    "; row=" + boardParameterGrid.CurrentCell.RowIndex + "; status=" + commandState.Text);
                value = boardParameterGrid.EditingControl as TextBox;
                // The null check covers the case where the editor was closed by the rejected
                // inputs above; a valid value is put back before EndEdit commits it.
                if (value != null) value.Text = "8.5";
                boardParameterGrid.EndEdit();
                boardParameterGrid.CurrentCell = boardParameterGrid.Rows[1].Cells["Description"];
                boardParameterGrid.BeginEdit(true);
                // The Description column, unlike Value, must leave the input method enabled so
                // Chinese text can be typed.
                TextBox chineseMethod = boardParameterGrid.EditingControl as TextBox;
                valid &= chineseMethod != null && chineseMethod.ImeMode != ImeMode.Disable;
                chineseMethod.Text = "中文说明仍可输入";
                boardParameterGrid.EndEdit();

                // 验证发送进行态：表格和全部可操作按钮保持一致。
                valid &= BeginParameterSend("回归检查");
                valid &= !boardParameterGrid.Enabled &&
                    parameterOperationButtons.All(button => !button.Enabled);
                EndParameterSend();
                valid &= boardParameterGrid.Enabled && parameterOperationButtons.All(button => button.Enabled);

                using (Bitmap panel = new Bitmap(pages["串口通讯"].Width, pages["串口通讯"].Height))
                {
                    pages["串口通讯"].DrawToBitmap(panel, new Rectangle(Point.Empty, panel.Size));
                    panel.Save(Path.Combine(directory, "serial-parameter-workflow.png"));
                }

                // A colour stored by parameter name must reach the row's selection colour and be
                // copied to its Value cell, so a selected row is not shown in the grid's default
                // selection colour.
                Color rowColor = Color.FromArgb(200, 60, 90);
                parameterRowColors[originalNames[0]] = rowColor;
                StyleBoardParameterGrid(false);
                valid &= boardParameterGrid.Rows[0].DefaultCellStyle.SelectionBackColor != boardParameterGrid.DefaultCellStyle.SelectionBackColor &&
                    boardParameterGrid.Rows[0].Cells["Value"].Style.SelectionBackColor == boardParameterGrid.Rows[0].DefaultCellStyle.SelectionBackColor;

                using (Form colorDialog = CreateBatchParameterColorDialog())
                {
                    colorDialog.Show(this);
                    Application.DoEvents();
                    // Rows are cleared first so that the drag from row 0 to row 3 is the only
                    // thing that ticks Include, giving exactly four. Dragging back from row 3 to
                    // row 0 must untick those same four, leaving no row included.
                    DataGridView colors = AllControls(colorDialog).OfType<DataGridView>().Single();
                    AllControls(colorDialog).OfType<Button>().Single(
                        button => button.Name == "BatchColorSelectNone").PerformClick();
                    Rectangle firstColor = colors.GetCellDisplayRectangle(1, 0, false);
                    Rectangle lastColor = colors.GetCellDisplayRectangle(1, 3, false);
                    IntPtr colorStart = new IntPtr(((firstColor.Top + firstColor.Height / 2) << 16) |
                        (firstColor.Left + 12));
                    IntPtr colorEnd = new IntPtr(((lastColor.Top + lastColor.Height / 2) << 16) |
                        (lastColor.Left + 12));
                    SendMessage(colors.Handle, 0x0201, new IntPtr(1), colorStart);
                    SendMessage(colors.Handle, 0x0200, new IntPtr(1), colorEnd);
                    SendMessage(colors.Handle, 0x0202, IntPtr.Zero, colorEnd);
                    valid &= colors.Rows.Cast<DataGridViewRow>()
                        .Count(row => Convert.ToBoolean(row.Cells["Include"].Value)) == 4;
                    SendMessage(colors.Handle, 0x0201, new IntPtr(1), colorEnd);
                    SendMessage(colors.Handle, 0x0200, new IntPtr(1), colorStart);
                    SendMessage(colors.Handle, 0x0202, IntPtr.Zero, colorStart);
                    valid &= colors.Rows.Cast<DataGridViewRow>().All(
                        row => !Convert.ToBoolean(row.Cells["Include"].Value));
                    // Everything is selected again before the screenshot.
                    AllControls(colorDialog).OfType<Button>().Single(
                        button => button.Name == "BatchColorSelectAll").PerformClick();
                    using (Bitmap image = new Bitmap(colorDialog.Width, colorDialog.Height))
                    {
                        colorDialog.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
                        image.Save(Path.Combine(directory, "batch-parameter-drag-selection.png"));
                    }
                    colorDialog.Close();
                }

                using (Form orderDialog = CreateParameterOrderDialog())
                {
                    orderDialog.Show(this);
                    Application.DoEvents();
                    DataGridView order = AllControls(orderDialog).OfType<DataGridView>().Single();
                    Rectangle firstOrder = order.GetCellDisplayRectangle(1, 0, false);
                    Rectangle thirdOrder = order.GetCellDisplayRectangle(1, 2, false);
                    IntPtr d1 = new IntPtr(((firstOrder.Top + firstOrder.Height / 2) << 16) | (firstOrder.Left + 12));
                    IntPtr d3 = new IntPtr(((thirdOrder.Top + thirdOrder.Height / 2) << 16) | (thirdOrder.Left + 12));
                    // The same drag sequence is sent with a different message pair and button
                    // value. The result name rightRangeValid ties it to a range selection, which
                    // must select rows 0 to 2.
                    SendMessage(order.Handle, 0x0204, new IntPtr(2), d1);
                    SendMessage(order.Handle, 0x0200, new IntPtr(2), d3);
                    SendMessage(order.Handle, 0x0205, IntPtr.Zero, d3);
                    bool rightRangeValid = order.SelectedRows.Count == 3;
                    // Moving the selected group to the bottom must keep the scroll position and
                    // the three-row selection. The first original row must then sit three rows
                    // from the end.
                    int viewport = order.FirstDisplayedScrollingRowIndex;
                    AllControls(orderDialog).OfType<Button>().Single(button => button.Name == "OrderBottom").PerformClick();
                    rightRangeValid &= order.FirstDisplayedScrollingRowIndex == viewport &&
                        order.SelectedRows.Count == 3 &&
                        Convert.ToString(order.Rows[order.Rows.Count - 3].Cells["Parameter"].Value) == originalNames[0];
                    File.AppendAllText(Path.Combine(directory, "parameter-send-selection.txt"),
                        "\r\nrightRangeAndGroupMoveKeepViewport=" + rightRangeValid);
                    valid &= rightRangeValid && orderDialog.Icon != null;
                    // The opening order is restored, and then only the last row is moved to the
                    // top.
                    AllControls(orderDialog).OfType<Button>().Single(button => button.Text == "恢复打开时顺序").PerformClick();
                    order.ClearSelection();
                    order.Rows[order.Rows.Count - 1].Selected = true;
                    AllControls(orderDialog).OfType<Button>().Single(button => button.Name == "OrderTop").PerformClick();
                    valid &= Convert.ToString(order.Rows[0].Cells["Parameter"].Value) == originalNames.Last() &&
                        // 预览排序不改变已发送界面，应用前保持原顺序。
                        Convert.ToString(boardParameterGrid.Rows[0].Cells["Parameter"].Value) == originalNames[0];
                    using (Bitmap panel = new Bitmap(orderDialog.Width, orderDialog.Height))
                    {
                        orderDialog.DrawToBitmap(panel, new Rectangle(Point.Empty, panel.Size));
                        panel.Save(Path.Combine(directory, "parameter-order.png"));
                    }
                    // Applying the order copies the preview into the main grid; afterwards the
                    // grid starts with the last original name and no parameters remain pinned to
                    // the bottom.
                    AllControls(orderDialog).OfType<Button>().Single(button => button.Name == "ApplyParameterOrder").PerformClick();
                    orderDialog.Close();
                    valid &= Convert.ToString(boardParameterGrid.Rows[0].Cells["Parameter"].Value) == originalNames.Last() &&
                        bottomParameters.Count == 0;
                }

                // The export is built after the reorder, so the parsed scheme must list the last
                // original name first and carry the row colour set above.
                List<string> exportLines = BuildParameterSchemeLines();
                List<ImportedBoardParameter> imported = ParseImportedBoardParameters(exportLines);
                DataGridViewRow metadataRow = FindBoardParameterRow(originalNames[0]);
                // A two-line description with symbols must survive build, parse and apply without
                // change, replacing the temporary text.
                metadataRow.Cells["Description"].Value = "中文说明：俯仰增益\r\n第二行（℃ / 中文符号）";
                List<ImportedBoardParameter> directDescription =
                    ParseImportedBoardParameters(BuildParameterSchemeLines());
                string singleDescription = Convert.ToString(metadataRow.Cells["Description"].Value);
                metadataRow.Cells["Description"].Value = "临时";
                ApplyImportedParameters(directDescription);
                valid &= Convert.ToString(FindBoardParameterRow(originalNames[0]).Cells["Description"].Value) == singleDescription;
                // An empty description must also be carried, clearing the temporary text rather
                // than being skipped.
                metadataRow.Cells["Description"].Value = string.Empty;
                directDescription = ParseImportedBoardParameters(BuildParameterSchemeLines());
                metadataRow.Cells["Description"].Value = "临时";
                ApplyImportedParameters(directDescription);
                valid &= Convert.ToString(FindBoardParameterRow(originalNames[0]).Cells["Description"].Value) == string.Empty;
                valid &= imported.Count == originalNames.Length &&
                    imported[0].Name == originalNames.Last() &&
                    imported.Single(parameter => parameter.Name == originalNames[0]).Color == rowColor;
                // The order and colours are reset first, so that applying the earlier import must
                // restore both from the scheme alone.
                ApplyParameterOrder(originalNames);
                parameterRowColors.Clear();
                ApplyImportedParameters(imported);
                valid &= Convert.ToString(boardParameterGrid.Rows[0].Cells["Parameter"].Value) == originalNames.Last() &&
                    parameterRowColors[originalNames[0]] == rowColor;
                // A scheme with only a header, a type and a value must change neither the existing
                // colour nor the existing row order.
                List<ImportedBoardParameter> compatible = ParseImportedBoardParameters(new[]
                {
                    "WRGS-PARAMETERS 1",
                    "TYPE " + originalNames[0] + "=float",
                    originalNames[0] + "=1.250"
                });
                ApplyImportedParameters(compatible);
                valid &= parameterRowColors[originalNames[0]] == rowColor &&
                    Convert.ToString(boardParameterGrid.Rows[0].Cells["Parameter"].Value) == originalNames.Last();
                // A leading blank line and a byte-order mark before the header are tolerated, and
                // the value text is kept exactly as written, "1.25".
                valid &= ParseImportedBoardParameters(new[] { "", "\uFEFFWRGS-PARAMETERS 1", "TYPE A=float", "A=1.25" })
                    .Single().Value == "1.25";
                // Each scheme has one fault: a repeated order position, a colour that is not hex,
                // a value too large, and a value that is not a number. Each must be rejected with
                // InvalidDataException. Any other exception type is not caught here and ends the
                // whole test.
                string[][] invalidParameterSchemes = new[]
                {
                    new[] { "WRGS-PARAMETERS 1", "A=1", "B=2", "ORDER A=1", "ORDER B=1" },
                    new[] { "WRGS-PARAMETERS 1", "A=1", "COLOR A=#GG0000" },
                    new[] { "WRGS-PARAMETERS 1", "A=1e99" },
                    new[] { "WRGS-PARAMETERS 1", "A=1", "B=invalid" }
                };
                foreach (string[] scheme in invalidParameterSchemes)
                {
                    bool rejected = false;
                    try { ParseImportedBoardParameters(scheme); }
                    catch (InvalidDataException) { rejected = true; }
                    valid &= rejected;
                }
                // The preview gets each parameter with the same old and new value, so only the
                // layout of names, order and colours is captured in the screenshot.
                using (Form metadataDialog = CreateBoardParameterPreview("含顺序与颜色.wrparam",
                    imported.Select(parameter => Tuple.Create(parameter.Name, parameter.Value, parameter.Value, "变化")).ToList(), imported))
                {
                    metadataDialog.Show(this);
                    Application.DoEvents();
                    using (Bitmap image = new Bitmap(metadataDialog.Width, metadataDialog.Height))
                    {
                        metadataDialog.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
                        image.Save(Path.Combine(directory, "parameter-metadata-preview.png"));
                    }
                    metadataDialog.Close();
                }
                return valid;
            }
            finally
            {
                // Ending the send and reapplying the captured scheme undoes the grid edits, order,
                // colours and descriptions, whether the test passed, failed or threw.
                EndParameterSend();
                ApplyImportedParameters(ParseImportedBoardParameters(originalScheme));
            }
        }

        /// <summary>
        /// The page name, content size and dock style are saved so the finally block can put the
        /// layout back even if a check throws.
        /// </summary>
        private bool PageSwitchSafetySelfTest()
        {
            string original = currentPageName;
            Size size = content.Size;
            DockStyle dock = content.Dock;
            bool valid = true;
            try
            {
                // 模拟零尺寸布局：页面即使暂时过窄/过扁也要保持最小尺寸。
                content.Dock = DockStyle.None;
                content.Size = Size.Empty;
                // The list ends on the page it started from, so switching back to an already built
                // page is tested too.
                string[] pageNames = new[] { "串口通讯", "程序设置", "数据波形", "飞控状态", "串口通讯" };
                foreach (string page in pageNames)
                {
                    ShowPage(page, false);
                    // Each page must keep at least 640 by 480 inside the collapsed container,
                    // become the current page, and leave no switch in progress.
                    valid &= pages[page].Width >= 640 && pages[page].Height >= 480 &&
                        currentPageName == page && !pageSwitching;
                }
                Button operation = AllControls(pages["串口通讯"]).OfType<Button>().First();
                Size originalButtonSize = operation.Size;
                try
                {
                    // FitButtonText is only required not to throw on a zero-size or 1 by 1 button;
                    // there is no assertion, and an exception ends the test.
                    operation.Size = Size.Empty;
                    FitButtonText(operation);
                    operation.Size = new Size(1, 1);
                    FitButtonText(operation);
                }
                finally { operation.Size = originalButtonSize; }
            }
            finally
            {
                // The size is restored before the dock style, then the original page is shown
                // again.
                content.Size = size;
                content.Dock = dock;
                ShowPage(original, false);
            }
            return valid;
        }

        /// <summary>
        /// Every combination of theme and scale is checked, and valid stays true only if all of
        /// them pass.
        /// </summary>
        private bool TelemetryStatusPaintSelfTest(string directory)
        {
            bool valid = true;
            foreach (bool dark in new[] { false, true })
            {
                foreach (float scale in new[] { 1f, 1.25f, 1.5f, 1.75f })
                {
                    using (TelemetryStatusLabel label = new TelemetryStatusLabel())
                    {
                        // The size scales with the font; for example, scale 1.25 gives a 150 by 90
                        // label with a 10 point font.
                        label.Size = new Size((int)(120 * scale), (int)(72 * scale));
                        label.BackColor = dark ? Color.FromArgb(8, 40, 61) : Color.White;
                        label.ForeColor = dark ? Color.Silver : Color.Black;
                        using (Font font = new Font("Microsoft YaHei UI", 8f * scale, FontStyle.Bold))
                        using (Bitmap first = new Bitmap(label.Width, label.Height))
                        using (Bitmap second = new Bitmap(label.Width, label.Height))
                        {
                            label.Font = font;
                            label.Text = "遥测状态\r\n有数据 · 无有效遥测\r\n接收 0 字节";
                            // Only the last line, the byte count, differs between the two texts.
                            // The top half of the label must be pixel-identical, so a long count
                            // must not shift or resize the lines above it. At scale 1.75 the label
                            // is 126 pixels high, so rows 0 to 62 are compared.
                            label.DrawToBitmap(first, label.ClientRectangle);
                            label.Text = "遥测状态\r\n有数据 · 无有效遥测\r\n接收 999,999,999,999 字节";
                            label.DrawToBitmap(second, label.ClientRectangle);
                            for (int y = 0; y < label.Height / 2; y++)
                            {
                                for (int x = 0; x < label.Width; x++)
                                {
                                    valid &= first.GetPixel(x, y) == second.GetPixel(x, y);
                                }
                            }
                            // Drawing the short text again over the bitmap that held the long text
                            // must match the first render in every pixel, so nothing from the
                            // longer count is left behind.
                            label.Text = "遥测状态\r\n有数据 · 无有效遥测\r\n接收 0 字节";
                            label.DrawToBitmap(second, label.ClientRectangle);
                            for (int y = 0; y < label.Height; y++)
                            {
                                for (int x = 0; x < label.Width; x++)
                                {
                                    valid &= first.GetPixel(x, y) == second.GetPixel(x, y);
                                }
                            }
                            // Only the unscaled render is saved for each theme; it is the redrawn
                            // bitmap, which the check above has just compared with the first
                            // render.
                            if (scale == 1f)
                            {
                                second.Save(Path.Combine(directory,
                                    "telemetry-status-" + (dark ? "dark" : "light") + ".png"));
                            }
                        }
                    }
                }
            }
            return valid;
        }

    }
}
