/*
 * Runs an interaction self-test for the main window and provides the neural-network model session
 * helpers: an input dialog, a notice, list synchronisation, deletion and a UI-state snapshot for
 * diagnostics. The self-test works through the wave chart, the page switcher, the serial reconnect
 * state, atomic export, CSV import, realtime recording, diagnostics logging and the switch
 * animation in that order. Each check's result is recorded as a name=bool line in a report file.
 * The session helpers keep nnSessionList matching nnSessions and nnCurrentSession.
 * NnDeleteSessions removes model directories and then calls NnSynchronizeSessions to rebuild the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Returns true only if every observed check passed and no exception escaped. Any exception
        /// is caught, added to the report and forces false. The report file is written in every
        /// case.
        /// </summary>
        internal bool V13614InteractionSelfTest(string directory)
        {
            Directory.CreateDirectory(directory);
            List<string> report=new List<string>();bool valid=true;
            // A single false check sets valid to false, and no later passing check sets it back.
            Action<string,bool> observe=delegate(string name,bool ok){report.Add(name+"="+ok);if(!ok)valid=false;};
            ShowNeuralTestWindow(Handle,4);
            // Gives the layout checks and the captured frames a fixed 1900×1080 client area.
            FinishPageTransitions();ClientSize=new Size(1900,1080);
            try{
                TeeComparisonWave survivor=null;
                EnsurePage("数据波形");ShowPage("数据波形",true);
                waveMode.SelectedIndex=2;teeComparisonWaves.Clear();
                // Builds four waves of 6000 samples each, with T running from 0 to 59.99 in 0.01
                // steps and Angle[0]=sin(T).
                for(int index=0;index<4;index++){
                    TeeComparisonWave wave=new TeeComparisonWave{Name="实际鼠标删除图 "+index};
                    for(int i=0;i<6000;i++){Sample sample=new Sample{T=i*.01};sample.Angle[0]=Math.Sin(i*.01);wave.Samples.Add(sample);}
                    teeComparisonWaves.Add(wave);
                }
                RefreshMultiTeeFileList(0);RebuildMultiTeeChart();Application.DoEvents();
                // Scrolls down by the header plus two slot heights, which brings the slot for wave
                // index 2 to the top of the viewport.
                survivor=teeComparisonWaves[2];waveChartViewport.AutoScrollPosition=new Point(0,waveChart.StackHeaderHeight+waveChart.StackSlotHeight*2);
                waveChart.Refresh();Application.DoEvents();
                // This paint count is taken before the deletion. The check below requires it to be
                // unchanged afterwards.
                int survivorPaints=waveChart.PlotPaintCount(MultiAreaName(survivor));
                // The Series object is captured before its wave is removed. The later check
                // requires this same object to still be in the chart's Series collection.
                Series deleted=waveChart.Series.First(s=>s.Name.Contains(teeComparisonWaves[1].ChartKey));
                waveChartViewport.AutoScrollPosition=new Point(0,waveChart.StackHeaderHeight+waveChart.StackSlotHeight);
                Application.DoEvents();
                Title top=waveChart.Titles.FindByName("MultiTeeRemoveTitle_"+teeComparisonWaves[1].ChartKey);
                // Title positions are percentages of the chart size, so the title's centre is
                // converted to pixels. Example: X=10 and Width=4 on a 1000 px wide chart give
                // (10+2)*10 = 120.
                int removeX=(int)((top.Position.X+top.Position.Width/2f)*waveChart.Width/100f);
                int removeY=(int)((top.Position.Y+top.Position.Height/2f)*waveChart.Height/100f);
                // Packs the point as the mouse lParam, with y in the high word and x in the low
                // word. Example: x=120, y=300 gives 300<<16|120.
                IntPtr removeLocation=new IntPtr(removeY<<16|removeX&0xffff);
                // 0x0201 and 0x0202 are the Win32 left-button down and up messages, and wParam 1
                // marks the left button as held. This sends a real native click to the chart
                // instead of calling the handler directly.
                SendMouseMessage(waveChart.Handle,0x0201,new IntPtr(1),removeLocation);SendMouseMessage(waveChart.Handle,0x0202,IntPtr.Zero,removeLocation);
                Application.DoEvents();waveChart.Refresh();Application.DoEvents();
                // Passes only if one wave was removed, the captured series is still present and
                // the survivor's plot was not repainted.
                observe("nativeMouseDeleteMovesCachedSurvivor",teeComparisonWaves.Count==3&&waveChart.Series.IndexOf(deleted)>=0&&waveChart.PlotPaintCount(MultiAreaName(survivor))==survivorPaints);
                observe("retainedSeriesKeepValidSharedLegend",waveChart.Series.Where(s=>s.Name.StartsWith("MultiTeeSeries_")).All(s=>s.Legend=="MultiTeeLegend")&&waveChart.Legends.FindByName("MultiTeeLegend")!=null);
                // Makes one refresh with StableFrame off, then sets it back to true.
                waveChart.StableFrame=false;waveChart.Refresh();waveChart.StableFrame=true;Application.DoEvents();
                foreach(string page in new[]{"神经网络训练","地面站介绍","程序设置","串口通讯","数据波形"}){
                    EnsurePage(page);ShowPage(page,true);Application.DoEvents();
                    // Reads the height of every control's font, so an unusable font throws here
                    // and the outer catch fails the run.
                    foreach(Control c in AllControls(pages[page]))if(c.Font!=null)c.Font.GetHeight();
                }
                CaptureValidationFrame(pages["数据波形"],Path.Combine(directory,"mouse-delete-wave.png"));
                observe("deleteThenOtherPagesRemainRenderable",pages.Values.All(p=>p.Width>0&&p.Height>0));
                ShowPage("神经网络训练",true);FinishPageTransitions();Application.DoEvents();
                observe("collectActionsBelowLists",nnAddInputConst.Top>=nnInputList.Bottom&&nnDelInputConst.Top>=nnInputList.Bottom&&nnRefreshParams.Top>=nnOutputList.Bottom);
                TabControl sessionTabs=AllControls(pages["神经网络训练"]).OfType<TabControl>().First();
                observe("modelListAlignedAndHorizontallyScrollable",nnSessionList.Top==sessionTabs.Top&&nnSessionList.HorizontalScrollbar);
                observe("removedCollectionNote",!AllControls(pages["神经网络训练"]).Any(c=>c.Text.StartsWith("回传量逐帧记录")));
                CaptureValidationFrame(pages["神经网络训练"],Path.Combine(directory,"collect-layout.png"));
                ShowPage("串口通讯",true);FinishPageTransitions();
                // Puts the window into a pending-reconnect state for a port name used only by this
                // test.
                reconnectScheduled=true;pendingReconnectPort="COM999";
                SetConnectionUi("● 等待端口恢复",Color.DarkOrange,"状态：等待自动重连","等待自动重连…",Color.DarkOrange);
                observe("reconnectButtonIsCancelAndStatusSeparate",connectButton.Text=="取消重连"&&serialDetail.Text.Contains("自动重连"));
                Task cancellation=CancelAutomaticReconnect();
                // Pumps messages instead of blocking on Wait, so any work the cancellation needs
                // on the UI thread can still run. GetResult then rethrows any fault from the task.
                while(!cancellation.IsCompleted){Application.DoEvents();System.Threading.Thread.Sleep(1);}
                cancellation.GetAwaiter().GetResult();
                observe("cancelInvalidatesAttemptsAndStopsRetry",!reconnectScheduled&&pendingReconnectPort==""&&!serialReconnectTimer.Enabled&&connectButton.Text=="连接");
                // With auto-reconnect unchecked, a direct timer tick must stop the timer.
                autoReconnectBox.Checked=false;pendingReconnectPort="COM999";serialReconnectTimer.Start();SerialReconnectTick(null,EventArgs.Empty);
                observe("disabledAutoReconnectStopsTimer",!serialReconnectTimer.Enabled);pendingReconnectPort="";autoReconnectBox.Checked=true;
                string exportPath=Path.Combine(directory,"old.tee");File.WriteAllText(exportPath,"original");
                // The writer throws partway through. The check then requires the old content to be
                // untouched and no ".wrgs-*" temporary file left in the directory.
                try{StationAtomicFile.Write(exportPath,delegate(StreamWriter writer){writer.WriteLine("partial");throw new IOException("模拟导出失败");});}catch(IOException){}
                observe("failedExportKeepsOriginalAndRemovesTemp",File.ReadAllText(exportPath)=="original"&&Directory.GetFiles(directory,".wrgs-*").Length==0);
                StationAtomicFile.Write(exportPath,delegate(StreamWriter writer){writer.Write("complete");});
                observe("completeExportAtomicallyReplaces",File.ReadAllText(exportPath)=="complete");
                string badImport=Path.Combine(directory,"bad.csv");File.WriteAllText(badImport,"time,roll,pitch,yaw\n0,0,0,0\n1,bad,0,0\n");bool rejected=false;int oldCount=analysisData.Count;
                // analysisData is replaced only after LoadTable returns, so an exception leaves
                // the previous data and its count unchanged.
                try{List<Sample> replacement=LoadTable(badImport);analysisData.Clear();analysisData.AddRange(replacement);}catch(InvalidDataException ex){rejected=ex.Message.Contains("3")&&ex.Message.Contains("roll");}
                observe("invalidNewImportReportsFieldLineAndPreservesOld",rejected&&oldCount==analysisData.Count);
                // Repeats time 0 and gives the optional rate_roll column a NaN and an empty value.
                // All three rows must still load.
                File.WriteAllText(badImport,"time,roll,pitch,yaw,rate_roll\n0,0,0,0,NaN\n0,1,0,0,\n1,1,0,0,2\n");
                observe("equalTimeAndOptionalMissingStayCompatible",LoadTable(badImport).Count==3);
                // Installs a writer that fails and resets the recording fields before writing a
                // single sample at T=1.
                csvWriter=new FailingCsvWriter();csvRecording=true;csvStartTime=double.NaN;lastCsvSampleT=double.NegativeInfinity;TryWriteRealtimeCsv(new Sample{T=1});
                // A failed recording must stop recording and clear the writer without scheduling a
                // serial reconnect.
                observe("recordingErrorDoesNotEnterSerialRecovery",!csvRecording&&csvWriter==null&&!reconnectScheduled&&recordingStatus.Text.Contains("未写完"));
                string diagnosticsDirectory=Path.Combine(directory,"diagnostics");
                StationDiagnostics diagnostics=new StationDiagnostics(GroundStationVersion,diagnosticsDirectory,false);
                try{
                    using(StationDiagnostics.Measure("测试阶段",0)){} 
                    // The task's IOException comes out of Wait as an AggregateException, which is
                    // ignored. The point is the log entry that the failure leaves behind.
                    try{StationDiagnostics.Run(delegate{throw new IOException("后台任务故障验证");},"故障任务").Wait();}catch(AggregateException){}
                    string package=diagnostics.WriteCrashPackage(new InvalidOperationException("致命现场包验证，未终止进程"));
                    observe("managedFatalPackageExists",package!=null&&new FileInfo(package).Length>0);
                }finally{diagnostics.Dispose();}
                // The runtime logs are read only after Dispose. The check needs both a timing
                // entry and the name of the failed task.
                observe("stageAndTaskEvidenceInLocalLog",Directory.GetFiles(diagnosticsDirectory,"runtime-*.jsonl").Any(p=>File.ReadAllText(p).Contains("elapsedMs")&&File.ReadAllText(p).Contains("故障任务")));
                using(Form host=new StationForm{ShowInTaskbar=false}){
                    using(StationCheckBox box=new StationCheckBox{Appearance=Appearance.Button,Tag="settings-button",Checked=false}){
                        host.Controls.Add(box);ShowNeuralTestWindow(host.Handle,4);
                        // When animations are off or high contrast is on, the switch may jump
                        // straight to the end, so only its final position is checked.
                        box.Checked=true;bool animated=StationCheckBox.AnimationsEnabled&&!SystemInformation.HighContrast;double before=box.SwitchPosition;Stopwatch clock=Stopwatch.StartNew();
                        // Pumps messages for 230 ms so the animation can run to the end.
                        while(clock.ElapsedMilliseconds<230){Application.DoEvents();System.Threading.Thread.Sleep(2);}
                        observe("switchAnimatesAndSettles",(!animated||before<1)&&Math.Abs(box.SwitchPosition-1)<.001);
                    }
                }
            }catch(Exception error){valid=false;report.Add(error.ToString());}
            report.Add("overall="+valid);
            File.WriteAllLines(Path.Combine(directory,"v13614-interaction-self-test.txt"),report,Encoding.UTF8);
            return valid;
        }
        /// <summary>
        /// customValue switches between a model-name dialog and a variable dialog, which adds a
        /// value field and is taller. value is null when customValue is false. The caller reads the
        /// two boxes after the dialog returns OK.
        /// </summary>
        StationForm NnCreateInputDialog(string title,string initialName,bool customValue,out TextBox name,out TextBox value){
            StationForm dialog=new StationForm{Text=title,Font=new Font("Microsoft YaHei UI",13),ClientSize=new Size(760,customValue?390:310),MinimumSize=new Size(640,customValue?380:300),StartPosition=FormStartPosition.CenterParent,MaximizeBox=false,MinimizeBox=false,BackColor=bg,ForeColor=TextPrimary,AutoScaleMode=AutoScaleMode.None};
            Label heading=L(title,16,cyan);heading.Tag="settings-heading";heading.AutoSize=false;
            Label nameCaption=L(customValue?"变量名称":"模型名称",12,TextPrimary);
            nameCaption.Name="InputNameCaption";
            name=new TextBox{Name="InputName",Text=initialName??"",Font=dialog.Font,BorderStyle=BorderStyle.None};
            value=customValue?new TextBox{Name="InputValue",Text="0",Font=dialog.Font,BorderStyle=BorderStyle.None,ImeMode=ImeMode.Disable}:null;
            SettingsFieldPanel nameFrame=new SettingsFieldPanel{Name="InputNameFrame"};
            SettingsFieldPanel valueFrame=customValue?new SettingsFieldPanel{Name="InputValueFrame"}:null;
            nameFrame.Controls.Add(name);if(customValue)valueFrame.Controls.Add(value);
            name.Enter+=delegate{nameFrame.Invalidate();};name.Leave+=delegate{nameFrame.Invalidate();};
            if(customValue){value.Enter+=delegate{valueFrame.Invalidate();};value.Leave+=delegate{valueFrame.Invalidate();};}
            Label valueCaption=customValue?L("变量值",12,TextPrimary):null;
            Label error=L("",11,Color.OrangeRed);error.Name="InputValidationError";error.AutoSize=false;
            Button ok=B(customValue?"添加变量":"打包模型"),cancel=B("取消");cancel.DialogResult=DialogResult.Cancel;
            ok.Name="InputConfirm";cancel.Name="InputCancel";
            // These copies exist because C# anonymous methods cannot capture out parameters.
            TextBox nameEditor=name,valueEditor=value;
            ok.Click+=delegate{
                string typed=nameEditor.Text.Trim();
                // The name is trimmed and must not be empty. Variable names may not contain a
                // comma, a double quote, a colon or a line break. Model names may not contain any
                // character that is invalid in a file name.
                if(typed.Length==0||(customValue?typed.IndexOfAny(new[]{',','"',':','\r','\n'})>=0:typed.IndexOfAny(Path.GetInvalidFileNameChars())>=0)){error.Text="请输入有效名称。";nameEditor.Focus();return;}
                // The value is parsed with the invariant culture and NumberStyles.Float, so "1.5"
                // is accepted and "1,5" is not. The "NaN" and "Infinity" strings parse
                // successfully but are then rejected here.
                if(customValue){double number;if(!double.TryParse(valueEditor.Text.Trim(),NumberStyles.Float,CultureInfo.InvariantCulture,out number)||double.IsNaN(number)||double.IsInfinity(number)){error.Text="请输入有限数值。";valueEditor.Focus();return;}}
                // DialogResult is set only after both checks pass. Pressing Enter goes through the
                // same handler because ok is the AcceptButton.
                dialog.DialogResult=DialogResult.OK;dialog.Close();
            };
            dialog.Controls.AddRange(new Control[]{heading,nameCaption,nameFrame,error,ok,cancel});
            if(customValue)dialog.Controls.AddRange(new Control[]{valueCaption,valueFrame});
            // Every control spans the client width minus 56 px of margins. Example: a width of 760
            // gives 704 px fields, Cancel at x=580 and OK at x=400. The error label goes below the
            // last field.
            MethodInvoker layout=delegate{
                int width=dialog.ClientSize.Width,height=dialog.ClientSize.Height;
                int labelHeight=Math.Max(30,nameCaption.Font.Height+8);
                heading.SetBounds(28,18,width-56,Math.Max(34,heading.Font.Height+6));
                nameCaption.SetBounds(28,heading.Bottom+14,width-56,labelHeight);
                nameFrame.SetBounds(28,nameCaption.Bottom+6,width-56,Math.Max(48,nameEditor.PreferredHeight+18));
                nameEditor.SetBounds(14,(nameFrame.Height-nameEditor.PreferredHeight)/2,nameFrame.Width-28,nameEditor.PreferredHeight);
                if(customValue){
                    valueCaption.SetBounds(28,nameFrame.Bottom+16,width-56,labelHeight);
                    valueFrame.SetBounds(28,valueCaption.Bottom+6,width-56,Math.Max(48,valueEditor.PreferredHeight+18));
                    valueEditor.SetBounds(14,(valueFrame.Height-valueEditor.PreferredHeight)/2,valueFrame.Width-28,valueEditor.PreferredHeight);
                }
                cancel.SetBounds(width-180,height-72,152,46);ok.SetBounds(cancel.Left-180,cancel.Top,164,46);
                error.SetBounds(28,customValue?valueFrame.Bottom+8:nameFrame.Bottom+12,width-56,32);
            };
            dialog.Resize+=delegate{layout();};
            dialog.AcceptButton=ok;dialog.CancelButton=cancel;
            // Layout runs once before the dialog is shown, and AlignButtonGroups then works from
            // those bounds. After that, every Resize runs the layout again.
            ApplyThemeToControl(dialog,lightThemeActive);layout();AlignButtonGroups(dialog);
            dialog.Shown+=delegate{nameEditor.Focus();nameEditor.SelectAll();};
            return dialog;
        }
        /// <summary>
        /// Shows the standard success notice, then restyles the toast with the panel background, no
        /// border and the primary text colour.
        /// </summary>
        void NnVariableNotice(string message)
        {
            ShowSuccessNotice(message);
            smoothToast.BackColor=panel;smoothToast.BorderStyle=BorderStyle.None;smoothToastText.ForeColor=TextPrimary;
        }
        /// <summary>
        /// Updates the list in place instead of clearing it, keeping the selection and the vertical
        /// and horizontal scroll positions. With selectCurrent true, only nnCurrentSession ends up
        /// selected.
        /// </summary>
        void NnSynchronizeSessions(bool selectCurrent)
        {
            if(nnSessionList==null||nnSessionList.IsDisposed)return;
            HashSet<NnSessionInfo> previous=new HashSet<NnSessionInfo>(nnSessionList.SelectedItems.Cast<NnSessionInfo>());
            int top=nnSessionList.TopIndex;
            IStationHorizontalList horizontal=nnSessionList as IStationHorizontalList;
            int horizontalPosition=horizontal==null?0:horizontal.ScrollOffset;
            // The flag stays true for the whole rebuild and is cleared in finally, even if an
            // exception is thrown.
            nnRefreshingSessions=true;
            nnSessionList.BeginUpdate();
            try{
                // Walks backwards so that removing items does not shift indices that have not been
                // checked yet.
                for(int i=nnSessionList.Items.Count-1;i>=0;i--)if(!nnSessions.Contains(nnSessionList.Items[i] as NnSessionInfo))nnSessionList.Items.RemoveAt(i);
                for(int i=0;i<nnSessions.Count;i++){
                    NnSessionInfo session=nnSessions[i];int currentIndex=nnSessionList.Items.IndexOf(session);
                    // Moves or inserts each session so that item i equals nnSessions[i]. Example:
                    // the list holds [A,C] and nnSessions is [A,B,C]; at i=1, B is missing, so it
                    // is inserted, giving [A,B,C].
                    if(currentIndex!=i){if(currentIndex>=0)nnSessionList.Items.RemoveAt(currentIndex);nnSessionList.Items.Insert(i,session);}
                }
                for(int i=0;i<nnSessionList.Items.Count;i++)nnSessionList.SetSelected(i,selectCurrent?nnSessionList.Items[i]==nnCurrentSession:previous.Contains(nnSessionList.Items[i] as NnSessionInfo));
                // If nothing is selected, falls back to the current session whenever it is still
                // listed.
                if(nnSessionList.SelectedItems.Count==0&&nnCurrentSession!=null&&nnSessionList.Items.Contains(nnCurrentSession))nnSessionList.SetSelected(nnSessionList.Items.IndexOf(nnCurrentSession),true);
                // Restores the previous top row, clamped to the last item. Example: a top of 7
                // with 5 items becomes 4.
                if(!selectCurrent&&nnSessionList.Items.Count>0)nnSessionList.TopIndex=Math.Min(top,nnSessionList.Items.Count-1);
                if(horizontal!=null)horizontal.ScrollOffset=horizontalPosition;
                // The horizontal extent is the widest session text plus 14 px, or 0 when there are
                // no sessions.
                nnSessionList.HorizontalExtent=nnSessions.Count==0?0:nnSessions.Max(s=>TextRenderer.MeasureText(s.ToString(),nnSessionList.Font).Width+14);
            }finally{nnSessionList.EndUpdate();nnRefreshingSessions=false;}
            // Runs after EndUpdate so the replacement scroll bars see the final item count and
            // extent.
            StationScrollReplacement.SynchronizeVisible(nnSessionList);
            nnSessionList.Invalidate(false);
        }
        void NnDeleteSessions(IEnumerable<NnSessionInfo> selected,bool confirmed)
        {
            // Distinct drops duplicates so no session is counted or deleted twice.
            List<NnSessionInfo> targets=selected.Distinct().ToList();
            if(targets.Count==0){StationMessageBox.Show("请先选择要删除的模型。",Text);return;}
            if(targets.Any(s=>s.TrainProcess!=null||s.Collecting)){StationMessageBox.Show("请先停止所选模型的训练和数据收集。",Text);return;}
            // The trailing separator makes the prefix test match whole folder names. Example: a
            // root of C:\m\ does not match C:\m2\x.
            string root=Path.GetFullPath(NnModelDir).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
            // A directory outside the model root throws instead of showing a message, and nothing
            // has been deleted at that point.
            foreach(NnSessionInfo s in targets)if(!Path.GetFullPath(s.Dir).StartsWith(root,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("模型目录不属于当前模型库，已取消删除。");
            // The confirmation lists at most eight names. Any answer other than Yes cancels the
            // deletion.
            if(!confirmed&&StationMessageBox.Show("删除选中的 "+targets.Count+" 个模型及其数据？\r\n"+string.Join("\r\n",targets.Take(8).Select(s=>"• "+s.Name)),"删除模型",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
            List<string> failures=new List<string>();
            // A session leaves nnSessions only after its directory is gone. A failure keeps the
            // session and records the error for the summary.
            foreach(NnSessionInfo s in targets){try{if(Directory.Exists(s.Dir))Directory.Delete(s.Dir,true);nnSessions.Remove(s);}catch(Exception ex){StationDiagnostics.RecordException("模型/删除",ex);failures.Add(s.Name+"："+ex.Message);}}
            // If the current session was deleted, the last remaining session becomes current, or
            // null when none remain.
            if(!nnSessions.Contains(nnCurrentSession))nnCurrentSession=nnSessions.LastOrDefault();
            NnSynchronizeSessions(false);NnSelectSession(nnCurrentSession);NnRefreshModels();
            if(failures.Count>0)StationMessageBox.Show(string.Join("\r\n",failures),"部分模型未删除");
        }
        /// <summary>
        /// Builds a one-line snapshot comparing the requested page with the actual current page,
        /// along with generation, sizes, DPI, animation, high-contrast and remote-session state. It
        /// stores the snapshot in StationDiagnostics.UiEvidence and also writes it as a diagnostics
        /// note.
        /// </summary>
        void RecordUiCrossEvidence(string target,Panel page,int generation)
        {
            StationDiagnostics.UiEvidence="target="+target+"; actual="+currentPageName+"; generation="+generation+
                "; client="+ClientSize+"; content="+content.ClientSize+"; targetBounds="+page.Bounds+
                "; visible="+page.Visible+"; dpi="+StationDpi.For(this)+"; animation="+ClientAreaAnimationsEnabled()+
                "; highContrast="+SystemInformation.HighContrast+"; remote="+SystemInformation.TerminalServerSession;
            StationDiagnostics.Note("交叉证据/交接状态",StationDiagnostics.UiEvidence);
        }
    }
}
