/*
 * Runs a scripted self-test of the main form's choice fields, wheel preference and settings page,
 * once with the theme flag false and once with it true. It writes its report, screenshots and a
 * popup capture into the given directory. Controls are driven with synthetic window messages,
 * either sent directly or posted through the message loop, with the loop pumped after each step
 * before native state is read back. Each check appends a "name = result" line and folds into one
 * overall result, and any exception ends the run as failed. The run changes the live
 * wheel-preference fields and rewrites the naming settings file through SaveNamingSettings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Media;
using System.Web.Script.Serialization;

namespace WaterRocketGroundStation {
public partial class MainFormV2 : StationForm {
    internal bool ChoiceControlsSelfTest(string directory) {
        Directory.CreateDirectory(directory);
        var report = new List<string>();
        var valid = true;
        // Any single failing check makes the whole run false. Names that repeat, such as those not
        // suffixed with port or baud inside the per-field loop, appear in the report more than
        // once.
        Action<string,bool> check = delegate(string name,bool passed){ report.Add(name+" = "+passed); valid &= passed; };
        // A placeholder is written before any work, so a run that hangs or kills the process
        // leaves this marker instead of an earlier report. The final write replaces it.
        File.WriteAllText(Path.Combine(directory, "validation.txt"), "RUNNING - not a completed result", new UTF8Encoding(false));
        Action selfTestSurface = delegate {
            // Pumping, pausing briefly and pumping again lets posted input, timers and repaints
            // from the previous step run before its state is checked.
            Application.DoEvents(); Thread.Sleep(15); Application.DoEvents();
        };
        try {
            ShowNeuralTestWindow(Handle, 4);
            pageWarmupTimer.Stop();
            // Every page, field and settings check below runs once per theme value. Report and
            // file names carry the value so the two passes stay apart.
            foreach(bool neural in new[]{false,true}) {
            ApplyTheme(neural); ShowPage("串口通讯", true); WaitNavigationForSelfTest();
            // Each theme pass starts with wheel selection off on closed fields.
            savedChoiceWheelSelection = false; UpdateChoiceWheelPreference();
            foreach(ComboBox selected in new[]{portBox,baudBox}) {
                while(selected.Items.Count < 32) selected.Items.Add(selected==portBox ? "COM" + (9000+selected.Items.Count) : (10000+selected.Items.Count*100).ToString());
                // Limits the visible list to five rows. With an ItemHeight of 15, the height
                // becomes 15*5+4 = 79.
                selected.SelectedIndex = 0; selected.MaxDropDownItems = 5; selected.DropDownHeight = selected.ItemHeight*5 + 4;
                // Casting through object compiles for any field type. A field that is not a
                // StationEditableComboBox throws here, and the outer catch then fails the run.
                var editable = (StationEditableComboBox)(object)selected; var box = editable.SelectorButtonBounds;
                // Single throws if the page has no button with this name, or more than one.
                Button toggle = AllControls(pages["串口通讯"]).OfType<Button>().Single(b => b.Name=="RefreshSerialPorts");
                check("connectionButtonsAligned_"+neural, connectButton.Top==toggle.Top && connectButton.Height==toggle.Height &&
                    connectButton.Margin==toggle.Margin && connectButton.Font.Size==toggle.Font.Size);
                CaptureValidationFrame(pages["串口通讯"], Path.Combine(directory,"serial-"+neural+".png"));
                // The size field is filled from the marshalled layout before the query. The native
                // button rectangle read here is only logged, not checked.
                var popup0 = new ChoiceInfo{Size=Marshal.SizeOf(typeof(ChoiceInfo))}; ChoiceGetInfo(selected.Handle,ref popup0);
                report.Add("arrowGeometry_"+(selected==portBox?"port_":"baud_")+neural+"="+selected.Bounds+";native="+popup0.Button.Left+","+popup0.Button.Top+","+popup0.Button.Right+","+popup0.Button.Bottom+";open="+selected.DroppedDown+";enabled="+selected.Enabled+";visible="+selected.Visible);
                // Packs the centre of the selector button as y in the high word and x in the low
                // word. A box at Left 100, Width 20, Top 2, Height 18 gives x = 110, y = 11, so
                // the value is (11<<16)|110 = 721006.
                int box0 = ((box.Top+box.Height/2)<<16)|(box.Left+box.Width/2);
                // Three identical press-and-release pairs follow, and each is checked in turn: the
                // first opens the list, the next closes it, and the third reopens it.
                ChoiceSend(selected.Handle,0x201,new IntPtr(1),new IntPtr(box0));ChoiceSend(selected.Handle,0x202,IntPtr.Zero,new IntPtr(box0)); selfTestSurface();
                check((selected==portBox?"serialArrowOpens_":"baudArrowOpens_")+neural, selected.DroppedDown);
                ChoiceSend(selected.Handle,0x201,new IntPtr(1),new IntPtr(box0));ChoiceSend(selected.Handle,0x202,IntPtr.Zero,new IntPtr(box0)); selfTestSurface();
                // The immediate subsequent click closes it.
                check("arrowSingleClickCloses_"+(selected==portBox?"port_":"baud_")+neural,!selected.DroppedDown);
                ChoiceSend(selected.Handle,0x201,new IntPtr(1),new IntPtr(box0));ChoiceSend(selected.Handle,0x202,IntPtr.Zero,new IntPtr(box0)); selfTestSurface();
                check("arrowNextClickReopens_"+(selected==portBox?"port_":"baud_")+neural,selected.DroppedDown);
                var popup = new ChoiceInfo{Size=Marshal.SizeOf(typeof(ChoiceInfo))}; ChoiceGetInfo(selected.Handle,ref popup);
                var physical=selected.PointToScreen(new Point(box.Left+box.Width/2,box.Top+box.Height/2)); ChoiceRect lr;
                // Converts the arrow centre from screen coordinates to coordinates relative to the
                // open list, one pixel inside its origin. With the arrow at screen x 510 and the
                // list's left edge at 400, screenX is 109.
                ChoiceBounds(popup.List,out lr); int screenX=physical.X-lr.Left-1,screenY=physical.Y-lr.Top-1;
                // The press goes to the open list, as if it held the mouse capture, while the
                // release goes to the field. x is masked to the low word, so a negative offset
                // cannot spill into y.
                ChoiceSend(popup.List,0x201,new IntPtr(1),new IntPtr((screenY<<16)|(screenX&0xffff))); ChoiceSend(selected.Handle,0x202,IntPtr.Zero,new IntPtr(box0)); selfTestSurface();
                check("capturedPopupArrowSingleClickCloses_"+(selected==portBox?"port_":"baud_")+neural,!selected.DroppedDown);
                // Reopening after choosing the last entry must still show the first row. The value
                // read with 0x188 is used throughout as the list's top visible row.
                selected.SelectedIndex = selected.Items.Count-1; ChoiceSend(selected.Handle,0x201,new IntPtr(1),new IntPtr(box0));ChoiceSend(selected.Handle,0x202,IntPtr.Zero,new IntPtr(box0)); selfTestSurface();
                check("reopenStartsAtTop_"+(selected==portBox?"port_":"baud_")+neural,selected.DroppedDown && ChoiceSend(popup.List,0x188,IntPtr.Zero,IntPtr.Zero).ToInt32()==0);
                // Narrows the field by 10 pixels, never below 60, while the list is open. The
                // original width is restored right after the check.
                selected.SelectedIndex = 0; int oldWidth=selected.Width; selected.Width=Math.Max(60,selected.Width-10); selfTestSurface();
                check("openListSurvivesLayout_"+(selected==portBox?"port_":"baud_")+neural,selected.DroppedDown);
                selected.Width=oldWidth; selfTestSurface();
                var popup2=new ChoiceInfo{Size=Marshal.SizeOf(typeof(ChoiceInfo))}; ChoiceGetInfo(selected.Handle,ref popup2);
                int oldIndex=selected.SelectedIndex;
                // Sending 0x197 with zero before each measurement gives the following top-row
                // comparisons a fixed starting point.
                foreach(bool bufferedWheel in new[]{false,true}) { savedChoiceWheelSelection=bufferedWheel; UpdateChoiceWheelPreference();
                    ChoiceSend(popup2.List,0x197,IntPtr.Zero,IntPtr.Zero); IntPtr oldTop=ChoiceSend(popup2.List,0x188,IntPtr.Zero,IntPtr.Zero); int beforeTop=oldTop.ToInt32();
                    // The wheel word 0xff880000 carries a high word of 0xff88, which is -120 as a
                    // signed 16-bit value: one notch toward the user.
                    Message wheel=Message.Create(popup2.List,0x020A,new IntPtr(unchecked((int)0xff880000)),IntPtr.Zero);
                    // FilterMessage returns true when a registered filter swallows the message. A
                    // wheel aimed at the open list must pass through under either preference.
                    check("popupWheelNotBlocked_"+(selected==portBox?"port_":"baud_")+neural+"_"+bufferedWheel,!Application.FilterMessage(ref wheel));
                    // Posting rather than sending routes the notch through the message loop, and
                    // so through the filters, during the pump.
                    ChoicePost(popup2.List,0x20A,new IntPtr(unchecked((int)0xff880000)),IntPtr.Zero); selfTestSurface();
                    check("popupActuallyScrolls_"+(selected==portBox?"port_":"baud_")+neural+"_"+bufferedWheel,ChoiceSend(popup2.List,0x188,IntPtr.Zero,IntPtr.Zero).ToInt32()>beforeTop);
                    check("popupScrollDoesNotChoose_"+(selected==portBox?"port_":"baud_")+neural+"_"+bufferedWheel,selected.SelectedIndex==oldIndex);
                    // A wheel sent to the edit part while the list is open must scroll the list
                    // and leave the selection unchanged.
                    ChoiceSend(popup2.List,0x197,IntPtr.Zero,IntPtr.Zero); ChoiceSend(popup2.Edit,0x20A,new IntPtr(unchecked((int)0xff880000)),IntPtr.Zero); selfTestSurface();
                    check("editorWheelRoutesToOpenList_"+(selected==portBox?"port_":"baud_")+neural+"_"+bufferedWheel,ChoiceSend(popup2.List,0x188,IntPtr.Zero,IntPtr.Zero).ToInt32()>0 && selected.SelectedIndex==oldIndex);
                } ChoiceSend(popup2.List,0x197,IntPtr.Zero,IntPtr.Zero); var native=StationFieldChrome.PopupForTest(selected);
                // Station must use its own scrollbar for this standard ComboBox list.
                check("popupUsesThemedScrollbar_"+(selected==portBox?"port_":"baud_")+neural,native!=null && native.TrackWidth>0 && native.TrackWidth<=Math.Ceiling(10*StationDpi.For(selected)/96.0));
                int paints0=native==null?0:native.Paints;
                var wheelTimer=System.Diagnostics.Stopwatch.StartNew();
                // Sends 120 notches as fast as possible: indices 19, 39 … 119 scroll up and the
                // other 114 scroll down, for a net of 108 notches down.
                for(int wheelBurst=0; wheelBurst<120; wheelBurst++) ChoiceSend(popup2.List,0x020A,new IntPtr(((wheelBurst%20==19)?120:-120)<<16),IntPtr.Zero);
                wheelTimer.Stop(); selfTestSurface();
                report.Add("wheelBurst_"+(selected==portBox?"port_":"baud_")+neural+"; dispatchMs="+wheelTimer.ElapsedMilliseconds+"; paintPasses="+(native==null?-1:native.Paints-paints0));
                check("wheelBurstDoesNotChoose_"+(selected==portBox?"port_":"baud_")+neural,selected.SelectedIndex==oldIndex);
                // Coalescing allows at most three paint passes for the whole burst. The list must
                // still have moved off the top.
                check("wheelBurstPaintsAreCoalesced_"+(selected==portBox?"port_":"baud_")+neural,native!=null && native.Paints-paints0<=3 && ChoiceSend(popup2.List,0x188,IntPtr.Zero,IntPtr.Zero).ToInt32()>0);
                check("editablePopupNeverScrollsNativeViewport_"+(selected==portBox?"port_":"baud_")+neural,native!=null && native.BufferedFrames>0 && native.NativeViewportWrites==0);
                // Slow the real message stream slightly between notches.
                for(int paced=0; paced<12; paced++) { ChoiceSend(popup2.List,0x020A,new IntPtr(((paced%3==2)?120:-120)<<16),IntPtr.Zero); selfTestSurface(); }
                check("pacedWheelFramesKeepThemedBackground_"+(selected==portBox?"port_":"baud_")+neural,native!=null && native.InvalidBufferedBackgroundFrames==0 && selected.SelectedIndex==oldIndex);
                report.Add("bufferedFrames_"+(selected==portBox?"port_":"baud_")+neural+"="+(native.BufferedFrames)+";nativeViewportWrites="+native.NativeViewportWrites+";whiteBackgroundFrames="+native.InvalidBufferedBackgroundFrames);
                check("scrollCommitsSuppressIntermediateChrome_"+(selected==portBox?"port_":"baud_")+neural,native!=null && native.ScrollCommits>0 && native.GuardedScrollCommits==native.ScrollCommits);
                ChoiceSend(popup2.List,0x197,IntPtr.Zero,IntPtr.Zero);
                // The thumb and track rectangles come from the themed popup in screen coordinates.
                // The press lands on the thumb's centre.
                if(native!=null) { var sb=native.ThumbScreenForTest; var area=native.TrackScreenForTest;
                    int thumb=(sb.Top+sb.Height/2)<<16|((sb.Left+sb.Width/2)&0xffff);
                    ChoiceSend(popup2.List,0xA1,new IntPtr(7),new IntPtr(thumb));
                    // The drag target lies 3 pixels above the bottom of the track, converted to
                    // the field's client coordinates for the move and release that follow.
                    var screenDrag=selected.PointToClient(new Point(sb.Left+sb.Width/2,area.Bottom-3)); int dragTarget=((screenDrag.Y)<<16)|(screenDrag.X&0xffff);
                    ChoiceSend(selected.Handle,0x200,new IntPtr(1),new IntPtr(dragTarget)); ChoiceSend(selected.Handle,0x202,IntPtr.Zero,new IntPtr(dragTarget)); selfTestSurface();
                    check("themedThumbDragsWithoutChoosing_"+(selected==portBox?"port_":"baud_")+neural,ChoiceSend(popup2.List,0x188,IntPtr.Zero,IntPtr.Zero).ToInt32()>0 && selected.SelectedIndex==oldIndex);
                    // Renders the open list into a bitmap the size of its window rectangle and
                    // saves it. The Max(1, …) keeps a collapsed rectangle from producing a
                    // zero-sized bitmap, which the Bitmap constructor rejects.
                    ChoiceRect pr; ChoiceBounds(popup2.List,out pr); using(var popupImage=new Bitmap(Math.Max(1,pr.Right-pr.Left),Math.Max(1,pr.Bottom-pr.Top))) using(var graphics=Graphics.FromImage(popupImage)){ IntPtr hdc=graphics.GetHdc(); try{ ChoicePrint(popup2.List,hdc,0u);} finally{ graphics.ReleaseHdc(hdc);} popupImage.Save(Path.Combine(directory,"popup-"+(selected==portBox?"port-":"baud-")+neural+".png")); }
                    ChoiceSend(popup2.List,0x197,IntPtr.Zero,IntPtr.Zero);
                }
                // x 10, y one and a half item heights lands in the middle of the second row. With
                // ItemHeight 16 that is y 24, inside rows 16 to 31, so index 1 is expected.
                int clickPoint=10|((selected.ItemHeight+selected.ItemHeight/2)<<16);
                ChoicePost(popup2.List,0x201,new IntPtr(1),new IntPtr(clickPoint)); ChoicePost(popup2.List,0x202,IntPtr.Zero,new IntPtr(clickPoint)); selfTestSurface();
                check((selected==portBox?"serialListClickSelects_":"baudListClickSelects_")+neural, selected.SelectedIndex==1);
                // Now that the open popup is gone, resizing the ordinary closed field must not reopen it.
                selected.Width=Math.Max(60,selected.Width-1); selfTestSurface();
                check("selectedListStaysClosed_"+(selected==portBox?"port_":"baud_")+neural,!selected.DroppedDown);
                foreach(bool closedWheel in new[]{false,true}) {
                    // Index 5 is the baseline for each preference. A downward notch may only move
                    // the selection past it when closed-field wheel selection is on.
                    savedChoiceWheelSelection=closedWheel; UpdateChoiceWheelPreference(); selected.SelectedIndex=5;
                    ChoiceSend(selected.Handle,0x20A,new IntPtr(unchecked((int)0xff880000)),IntPtr.Zero); selfTestSurface();
                    check("closedWheelPreference_"+(selected==portBox?"port_":"baud_")+neural+"_"+closedWheel,closedWheel ? selected.SelectedIndex>5 : selected.SelectedIndex==5);
                    selected.SelectedIndex=5; Message queued=Message.Create(selected.Handle,0x20A,new IntPtr(unchecked((int)0xff880000)),IntPtr.Zero);
                    // For a closed field the filter is expected to swallow the wheel exactly when
                    // the preference is off.
                    check("queuedClosedWheelPreference_"+(selected==portBox?"port_":"baud_")+neural+"_"+closedWheel,Application.FilterMessage(ref queued)==!closedWheel);
                    // This post goes to the edit part through the message loop, testing the same
                    // preference from the editor. Index 5 was set again two lines above, and
                    // FilterMessage does not dispatch the message it tests.
                    ChoicePost(popup2.Edit,0x20A,new IntPtr(unchecked((int)0xff880000)),IntPtr.Zero); selfTestSurface();
                    check("queuedEditorWheelPreference_"+(selected==portBox?"port_":"baud_")+neural+"_"+closedWheel,closedWheel ? selected.SelectedIndex>5 : selected.SelectedIndex==5);
                }
                savedChoiceWheelSelection=false; UpdateChoiceWheelPreference();
                selected.SelectedIndex=oldIndex; selected.DroppedDown=false;
                // A click in the text area of the closed field must not open the list.
                ChoiceSend(selected.Handle,0x201,new IntPtr(1),new IntPtr(6|(selected.Height/2)<<16)); selfTestSurface();
                check((selected==portBox?"serialEditDoesNotOpen_":"baudEditDoesNotOpen_")+neural,!selected.DroppedDown);
                // The key sent down and up with 0x28 must still move the selection away from the
                // starting index.
                selected.Focus(); ChoiceSend(selected.Handle,0x100,new IntPtr(0x28),IntPtr.Zero); ChoiceSend(selected.Handle,0x101,new IntPtr(0x28),IntPtr.Zero); selfTestSurface();
                check((selected==portBox?"serialKeyboardStillSelects_":"baudKeyboardStillSelects_")+neural,selected.SelectedIndex!=oldIndex);
                // Selects up to the first two characters; Min keeps short text in range.
                selected.Select(0,Math.Min(2,selected.Text.Length)); check("editableSelectionPreserved_"+neural, selected.SelectionLength>0);
                // Down and Enter in the open list commit the next row.
                selected.DroppedDown=false; selected.SelectedIndex=1; selected.DroppedDown=true; selfTestSurface();
                // Starting from index 1 with the list open, the two key-down messages must close
                // the list and commit index 2.
                ChoiceSend(selected.Handle,0x100,new IntPtr(0x28),IntPtr.Zero); ChoiceSend(selected.Handle,0x100,new IntPtr(0x0D),IntPtr.Zero); selfTestSurface();
                check("bufferedPopupKeyboardCommits_"+(selected==portBox?"port_":"baud_")+neural,!selected.DroppedDown && selected.SelectedIndex==2);
                // Escape must close that query without committing its highlighted row.
                selected.DroppedDown=true; selfTestSurface(); ChoiceSend(selected.Handle,0x100,new IntPtr(0x28),IntPtr.Zero); ChoiceSend(selected.Handle,0x100,new IntPtr(0x1B),IntPtr.Zero); selfTestSurface();
                check("bufferedPopupEscapePreservesSelection_"+(selected==portBox?"port_":"baud_")+neural,!selected.DroppedDown && selected.SelectedIndex==2);
            }

            // Numeric and track bar wheel input must follow the wheel preference.
            using(var numericForm=new StationForm{Size=new Size(600,300)}) using(var numeric=new StationNumericUpDown{Minimum=0,Maximum=100,Value=10,Location=new Point(20,20),Width=160}) using(var bar=new StationTrackBar{Minimum=0,Maximum=100,Value=50,Location=new Point(20,100),Width=300}) {
                numericForm.Controls.Add(numeric); numericForm.Controls.Add(bar); ApplyThemeToControl(numericForm,neural); numericForm.Show(this); selfTestSurface();
                foreach(bool numericWheel in new[]{false,true}) {
                    // Sets the filter flag directly, without going through the saved preference.
                    StationChoiceWheelFilter.SelectionEnabled=numericWheel; numeric.Value=10; numeric.Focus();
                    // 0x780000 has a high word of 0x78 = 120: one notch away from the user.
                    ChoiceSend(numeric.Handle,0x20A,new IntPtr(0x780000),IntPtr.Zero); selfTestSurface();
                    check("numericWheelPreference_"+neural+"_"+numericWheel,numericWheel ? numeric.Value!=10 : numeric.Value==10);
                    // First throws if the numeric control has no TextBox child. The filter is then
                    // queried for that inner editor.
                    Message editor=Message.Create(numeric.Controls.OfType<TextBox>().First().Handle,0x20A,new IntPtr(0x780000),IntPtr.Zero);
                    check("numericEditorWheelFilter_"+neural+"_"+numericWheel,Application.FilterMessage(ref editor)==!numericWheel);
                    bar.Value=50; bar.Focus(); ChoiceSend(bar.Handle,0x20A,new IntPtr(0x780000),IntPtr.Zero); selfTestSurface();
                    check("sliderWheelPreference_"+neural+"_"+numericWheel,numericWheel ? bar.Value!=50 : bar.Value==50);
                }
                StationChoiceWheelFilter.SelectionEnabled=false; numericForm.Close();
            }

            // An ordinary DropDownList keeps its selection under the wheel in both themes.
            var orange=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList}; orange.Items.AddRange(new object[]{"一","二","三"}); orange.SelectedIndex=1;
            using(var orangeForm=new StationForm()) {
                orangeForm.Controls.Add(orange); ApplyThemeToControl(orangeForm,neural); orangeForm.Show(this); orange.Focus();
                ChoiceSend(orange.Handle,0x20A,new IntPtr(0x780000),IntPtr.Zero); selfTestSurface();
                check("ordinaryChoiceWheelKeepsSelection_"+neural,orange.SelectedIndex==1);
                orangeForm.Close();
            }
            // A wheel aimed at the page content must never be swallowed, whatever the preference.
            Message pageWheel=Message.Create(content.Handle,0x20A,new IntPtr(unchecked((int)0xff880000)),IntPtr.Zero);
            check("ordinaryPageWheelPreserved_"+neural,!Application.FilterMessage(ref pageWheel));

            // Exercise every animation preference and its persisted naming setting in both themes.
            ShowPage("程序设置", true); WaitNavigationForSelfTest();
            // Flip the switch before persisting.
            choiceWheelToggle.PerformClick(); SaveNamingSettings();
            // ReadAllLines with Contains needs a whole line equal to the setting text, not just a
            // substring.
            check("wheelButtonEnablesAndSaves_"+neural,savedChoiceWheelSelection && StationChoiceWheelFilter.SelectionEnabled && File.ReadAllLines(namingConfigPath).Contains("ChoiceWheelSelection=True"));
            // A reload must restore the saved preference.
            savedChoiceWheelSelection=false; UpdateChoiceWheelPreference(); LoadNamingSettings();
            check("wheelPreferenceReloads_"+neural,savedChoiceWheelSelection && StationChoiceWheelFilter.SelectionEnabled);
            // A second click turns the preference back off, and saving records that state.
            choiceWheelToggle.PerformClick(); SaveNamingSettings();
            check("wheelButtonDisablesAndSaves_"+neural,!savedChoiceWheelSelection && !StationChoiceWheelFilter.SelectionEnabled && File.ReadAllLines(namingConfigPath).Contains("ChoiceWheelSelection=False"));

            Button helpButton=AllControls(pages["程序设置"]).OfType<Button>().Single(b=>b.Text=="查看完整命名说明");
            // Checks padding of 10 on each side and a width within one pixel of the measured
            // caption width plus 32.
            FitButtonText(helpButton); check("namingHelpUsesConsistentSpacing_"+neural,helpButton.Padding.Left==10 && helpButton.Padding.Right==10 && Math.Abs(helpButton.Width-MeasureButtonCaption(helpButton,helpButton.Font).Width-32)<=1);
            FlowLayoutPanel animRow=AllControls(pages["程序设置"]).OfType<FlowLayoutPanel>().Single(f=>f.Name=="AnimationSettingsControls");
            // The animation row must hold exactly three buttons and contain no
            // DisableAllAnimations control at any depth.
            check("animationSwitchesShareOneGroup_"+neural,animRow.Controls.OfType<Button>().Count()==3 && !AllControls(animRow).Any(c=>c.Name=="DisableAllAnimations"));
            check("switchCaptionsConsistent_"+neural,animRow.Controls.OfType<Button>().All(CaptionFits) && animRow.Controls.OfType<Button>().Select(b=>b.Font.Size).Distinct().Count()==1);
            // The switches and setting rows must fit their host at both supported window sizes.
            foreach(var viewport in new[]{new Size(1600,1000),new Size(1100,800)}) {
            // Resizes the form, then sizes the settings page to the content area and lays it out
            // before measuring.
            ClientSize=viewport; pages["程序设置"].Size=content.ClientSize; pages["程序设置"].PerformLayout(); selfTestSurface();
            check("switchesFit_"+neural+"_"+viewport.Width,animRow.Controls.Cast<Control>().All(c=>CaptionFits((Button)c)));
            check("wheelButtonFits_"+neural+"_"+viewport.Width,CaptionFits(choiceWheelToggle) && choiceWheelToggle.Parent.ClientRectangle.Contains(choiceWheelToggle.Bounds));
            TableLayoutPanel commonRows=AllControls(pages["程序设置"]).OfType<TableLayoutPanel>().Single(t=>t.Name=="SettingsCommonRows");
            FlowLayoutPanel cameraRow=commonRows.Controls.OfType<FlowLayoutPanel>().Single(f=>f.Controls.OfType<Button>().Any(b=>b.Text=="鼠标样式导入"));
            FlowLayoutPanel finishRow=commonRows.Controls.OfType<FlowLayoutPanel>().Single(f=>f.Controls.OfType<Button>().Any(b=>b.Text=="保存工作区方案"));
            // Child Bottom values are relative to the camera row, so they are added to its Top. A
            // Top of 200, a lowest child Bottom of 40 and a finish row Top of 270 give a gap of
            // 30, which passes the 0 to 46 range.
            int mouseWorkspaceGap=finishRow.Top-(cameraRow.Top+cameraRow.Controls.Cast<Control>().Max(c=>c.Bottom));
            report.Add("mouseWorkspaceGap_"+neural+"_"+viewport.Width+"="+mouseWorkspaceGap);
            check("mouseWorkspaceSpacing_"+neural+"_"+viewport.Width,mouseWorkspaceGap>=0 && mouseWorkspaceGap<=46 && cameraRow.Controls.OfType<Button>().All(CaptionFits));
            CaptureValidationFrame(pages["程序设置"],Path.Combine(directory,"settings-"+neural+"-"+viewport.Width+".png"));
            }
            // Start from all animations disabled.
            startupAnimationBox.Checked=false; savedMonitorMotion=false; savedPageAnimations=false; UpdateMonitorMotionButton(); UpdatePageAnimationButton();
            // Hold the native button in a helper thread and prove that the three clicks
            // return without waiting for file writes.
            using(var acquired=new ManualResetEvent(false)) using(var release=new ManualResetEvent(false)) {
                // The helper holds the left button down through mouse_event until the main thread
                // signals release, or for at most two seconds, then lets it go.
                var helper=new Thread(delegate(){ ChoiceSend(IntPtr.Zero,0x020A,new IntPtr(-120<<16),IntPtr.Zero); mouse_event(2,0,0,0,UIntPtr.Zero); acquired.Set(); release.WaitOne(2000); mouse_event(4,0,0,0,UIntPtr.Zero);} );
                // Timing starts only once the helper reports the button is held.
                helper.Start(); acquired.WaitOne(); var clickTimer=System.Diagnostics.Stopwatch.StartNew();
                try { foreach(Button toggle in animRow.Controls.OfType<Button>()) toggle.PerformClick(); }
                finally { clickTimer.Stop(); release.Set(); helper.Join(); }
                report.Add("threeToggleClickMilliseconds_"+neural+"="+clickTimer.ElapsedMilliseconds);
                // All three clicks together must return in under 300 milliseconds.
                check("switchClicksDoNotWaitForDisk_"+neural,clickTimer.ElapsedMilliseconds<300);
            }
            SaveNamingSettings();
            check("individualSwitchesStillWork_"+neural,startupAnimationBox.Checked && savedMonitorMotion && savedPageAnimations && File.ReadAllLines(namingConfigPath).Contains("StartupAnimation=True"));
            }
            // After both themes, the serial port must be closed and the camera must not be
            // recording.
            check("noHardwareConnection",!serial.IsOpen && !cameraRecording);
        } catch(Exception ex) { report.Add(ex.ToString()); valid=false; }
        // Overwrites the placeholder with every recorded line.
        File.WriteAllLines(Path.Combine(directory, "validation.txt"), report, new UTF8Encoding(false));
        return valid;
    }
}
}
