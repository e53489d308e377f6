/*
 * Two UI-thread self-tests drive the live form and write a name=pass/fail report to the given
 * directory, returning overall validity. The first covers CSV recording and backpressure, the
 * analysis range and findings, page navigation including a failed page, and simulation mode
 * switching. The second covers simulation-page layout stability at three window sizes, scroll and
 * selection restore, camera editor refresh and the storage folder name. Both share form state such
 * as csvRecorder, csvWriter and the navigation flags with normal use, and wait by pumping
 * Application.DoEvents instead of blocking. The rest covers queued simulation visibility updates,
 * the simulation guide text, the monitor motion toggle with its per-tick advance, and the four
 * saved PWM display names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation {
public partial class MainFormV2 : StationForm {

/// <summary>
/// Runs checks in sequence on the calling UI thread. A thrown exception ends the run, is logged
/// with its stack text and marks it invalid, and the finally block stops any recorder still active.
/// </summary>
internal bool V13616InteractionSelfTest(string directory) {
    Directory.CreateDirectory(directory);
    List<string> report = new List<string>(); bool valid = true;
    // Records a failed check but lets later checks run, so one report lists every result.
    Action<string, bool> assert = (name, ok) => { report.Add(name + "=" + (ok ? "pass" : "fail")); if (!ok) valid = false; };
    // Polls up to 15 s, pumping messages every 2 ms so posted UI work can finish. The
    // TimeoutException lands in the outer catch and fails the run.
    Action<Func<bool>> wait = done => {
        Stopwatch deadline = Stopwatch.StartNew();
        while (!done() && deadline.ElapsedMilliseconds < 15000) { Application.DoEvents(); Thread.Sleep(2); }
        if (!done()) throw new TimeoutException("操作未在验证窗口内完成。");
    };
    try {
        ShowNeuralTestWindow(Handle, 4);
        ClientSize = new Size(1900, 1080);
        string csv = Path.Combine(directory, "ordered-record.csv");
        // The header is written before the recorder owns the writer, so it stays the first line.
        // The recorder's queue capacity is 8192 rows.
        csvWriter = new StreamWriter(csv, false, new UTF8Encoding(true)); WriteRawDataHeader(csvWriter, false); csvRecorder = new StationCsvRecorder(csvWriter, TeeLine, HandleCsvRecordingFailure, 8192);
        // NaN start time and a negative-infinity last sample time let the very first sample be
        // accepted at 20 Hz.
        csvRecording = true; csvHz = 20; csvStartTime = double.NaN; lastCsvSampleT = double.NegativeInfinity;
        // Resets every field's last write time, so each update category records from its first
        // sample.
        for (int i = 0; i < csvLastFieldTimes.Length; i++) csvLastFieldTimes[i] = double.NegativeInfinity;
        for (int i = 0; i < 200; i++) { Sample angle = new Sample { T = i * 0.05, UpdatedMask = 1 }; angle.Angle[0] = i; TryWriteRealtimeCsv(angle); angle.Angle[0] = -999; Sample rate = new Sample { T = i * 0.05 + 0.001, UpdatedMask = 2 }; rate.Rate[0] = i; TryWriteRealtimeCsv(rate); }
        // Waits through the pumping loop rather than Task.Wait, so UI messages keep flowing while
        // the recorder drains.
        Task stop = StopCsvRecorderAsync(); wait(() => stop.IsCompleted);
        List<Sample> saved = LoadAnalysisCsv(csv);
        // 200 steps × 2 categories should reload as 400 rows, 200 with each mask.
        assert("csvRetainsBothUpdateCategoriesAndActualMasks", saved.Count == 400 && saved.Count(s => s.UpdatedMask == 1) == 200 && saved.Count(s => s.UpdatedMask == 2) == 200);
        assert("csvSnapshotsAreImmutableAndOrdered", saved.All(s => s.Angle[0] != -999) && saved.Zip(saved.Skip(1), (a, b) => a.T <= b.T).All(x => x));
        using (ManualResetEvent gate = new ManualResetEvent(false)) {
            // Capacity is 2 and each line write blocks on the gate for up to 5 s.
            // ObjectDisposedException is left out of the error count.
            int errors = 0; StationCsvRecorder recorder = new StationCsvRecorder(new StreamWriter(Path.Combine(directory, "bounded.csv")), line => { gate.WaitOne(5000); return TeeLine(line); }, ex => { if (!(ex is ObjectDisposedException)) errors++; }, 2);
            // The 50 ms sleep lets the worker take the first row and block on the gate. The next
            // two rows then fill the capacity-2 queue, so the fourth enqueue must be refused.
            recorder.Enqueue(new Sample()); Thread.Sleep(50); recorder.Enqueue(new Sample()); recorder.Enqueue(new Sample());
            bool refused = !recorder.Enqueue(new Sample()); gate.Set(); recorder.Stop().Wait(5000);
            // Expects the refusal to surface exactly once as an error and as Failure, while all
            // three accepted rows are still written.
            assert("csvBackpressureIsExplicitAndDrainsAcceptedRows", refused && errors == 1 && recorder.Written == 3 && recorder.Failure != null);
        }
        EnsurePage("数据分析"); ShowPage("数据分析", true);
        List<Sample> data = new List<Sample>();
        // 1001 samples cover 0–10 s in 0.01 s steps. The rate trails the angle by 0.1 s, and all
        // four PWM channels swing 1500±100.
        for (int i = 0; i <= 1000; i++) { double t = i * 0.01; Sample s = new Sample { T = t, UpdatedMask = 0x100007 }; s.Angle[0] = Math.Sin(t); s.Rate[0] = Math.Sin(t - 0.1); s.Acceleration[2] = 9.8; for (int k = 0; k < 4; k++) s.Pwm[k] = 1500 + 100 * Math.Sin(t); data.Add(s); }
        SetAnalysisSource(data, -2); analysisRangeStart.Value = 2m; analysisRangeEnd.Value = 4m; ApplyAnalysisRange(false, -2); wait(() => observationsTask.IsCompleted);
        // The inclusive range 2–4 s at 0.01 s spacing gives 201 plotted samples, while the source
        // keeps all 1001.
        assert("rangeFiltersPlotMetricsAndKeepsFullSource", analysisData.Count == 201 && analysisSource.Count == 1001 && analysisData.First().T == 2 && analysisData.Last().T == 4 && analysisRangeStatus.Text.Contains("2～4"));
        // A start of 5 after an end of 4 is invalid, so the plotted count must stay at 201.
        int rangedCount = analysisData.Count; analysisRangeStart.Value = 5m; analysisRangeEnd.Value = 4m; ApplyAnalysisRange(false, -2); assert("invalidRangeKeepsPreviousResult", analysisData.Count == rangedCount);
        ApplyAnalysisRange(true, -2); wait(() => observationsTask.IsCompleted);
        assert("distributionAndAutomaticActuatorFindingsExist", analysisDistribution.Text.Contains("中位数") && analysisActuators.Text.Contains("PE9") && analysisActuators.Text.Contains("候选关联"));
        // Actuator input comes from PWM[0] with mask 0x100000. Each output series shifts the angle
        // timestamps by 0.1 s, so the association should pick axis 0 with a lag within 0.01 of 0.1
        // and r above 0.999.
        List<StationRecordedObservations.Point> input = StationRecordedObservations.Points(data, s => s.Pwm[0], 0x100000);
        List<StationRecordedObservations.Point>[] output = Enumerable.Range(0, 3).Select(axis => data.Select(s => new StationRecordedObservations.Point(s.T - 0.1, s.Angle[axis])).ToList()).ToArray();
        StationRecordedObservations.Association association = StationRecordedObservations.Associate(input, output);
        assert("associationFindsKnownSyntheticDelay", association != null && association.Axis == 0 && Math.Abs(association.Lag - 0.1) < 0.01 && association.R > 0.999);
        // Two samples with no PWM updates must produce the not-enough-actuator-feedback message
        // rather than measured values.
        List<Sample> unknownPwm = new List<Sample> { new Sample { T = 0 }, new Sample { T = 1 } };
        assert("missingPwmIsNotReportedAsMeasured", StationRecordedObservations.Actuators(unknownPwm, 500, 2500).Contains("未找到足够执行器回传"));
        bool wrongExtensionRejected = false;
        // Only InvalidDataException counts as a rejection; any other exception escapes to the
        // outer catch and fails the run.
        try { LoadAnalysisCsv(Path.Combine(directory, "wrong.tee")); }
        catch (InvalidDataException) { wrongExtensionRejected = true; }
        assert("analysisOnlyAcceptsCsv", wrongExtensionRejected);
        CaptureValidationFrame(pages["数据分析"], Path.Combine(directory, "analysis.png"));
        // The grandparent of metricGrid is the results TabControl. Index 1 is the distribution tab
        // and index 2 the actuator tab, as the asserts below check.
        TabControl analysisTabs = (metricGrid.Parent.Parent) as TabControl; analysisTabs.SelectedIndex = 1; Application.DoEvents();
        assert("distributionTabOpensActualResult", analysisDistribution.Visible && analysisDistribution.Text.Contains("中位数"));
        CaptureValidationFrame(pages["数据分析"], Path.Combine(directory, "distribution.png"));
        analysisTabs.SelectedIndex = 2; Application.DoEvents(); assert("actuatorTabOpensActualResult", analysisActuators.Visible && analysisActuators.Text.Contains("PE9"));
        CaptureValidationFrame(pages["数据分析"], Path.Combine(directory, "actuators.png"));
        analysisTabs.SelectedIndex = 0;

        // Sixty alternating requests end with i = 59, which is odd, so the neural network training
        // page must be the one that wins.
        for (int i = 0; i < 60; i++) RequestPageNavigation(i % 2 == 0 ? "程序设置" : "神经网络训练");
        // The navigation is settled when nothing is preparing, dispatching or committing and
        // neither transition surface still holds a frame.
        wait(() => !navigationPreparing && !navigationDispatchQueued && navigationPendingCommits == 0 && !pageTransitionCurtain.HasFrame && !pageTransitionSpare.HasFrame);
        assert("latestNavigationWinsWithoutOldSurfaces", currentPageName == "神经网络训练" && pages.Values.Count(p => p.Visible) == 1 && !pageTransitionCurtain.HasFrame && !navigationLoading.Visible);
        // A factory that throws simulates failed page preparation. The loading overlay with retry
        // must sit at the top of the z-order and cover the whole content area.
        pageFactories["__v16_failure"] = () => { throw new InvalidOperationException("仅自测的准备失败"); };
        RequestPageNavigation("__v16_failure");
        wait(() => !navigationPreparing && !navigationDispatchQueued && navigationPendingCommits == 0 && !pageTransitionCurtain.HasFrame && !pageTransitionSpare.HasFrame);
        assert("failedNavigationNeverLeavesOldPage", navigationLoading.Visible && navigationRetry.Visible && content.Controls.GetChildIndex(navigationLoading) == 0 && navigationLoading.Bounds == content.ClientRectangle);
        // Removed so later navigation sees only real pages.
        pageFactories.Remove("__v16_failure");
        RequestPageNavigation("虚拟仿真");
        wait(() => !navigationPreparing && !navigationDispatchQueued && navigationPendingCommits == 0 && !pageTransitionCurtain.HasFrame && !pageTransitionSpare.HasFrame);
        assert("navigationRecoversAfterFailure", currentPageName == "虚拟仿真" && pages["虚拟仿真"].Visible && !navigationLoading.Visible);
        // The loop body is only the assignment, so the form pumps once after 30 switches. The last
        // switch (i = 29) selects index 1, guided mode.
        for (int i = 0; i < 30; i++) simulationType.SelectedIndex = i % 2; Application.DoEvents();
        assert("simulationCommitsFinalMode", simulationType.SelectedIndex == 1 && !desiredAngle[0].Enabled && simQuantity.SelectedIndex == 3);
        simulationType.SelectedIndex = 0; Application.DoEvents(); assert("selfStableModeRestoresControls", desiredAngle[0].Enabled && calculationProgram.Enabled);
        ShowPage("神经网络训练", true);
        Enumerable.First(AllControls(pages["神经网络训练"]).OfType<TabControl>()).SelectedIndex = 2; Application.DoEvents();
        assert("inferenceRefreshMatchesSelector", nnRefreshModels.Width == nnModelBox.Width && nnRefreshModels.Top == nnModelBox.Top && nnRefreshModels.Height >= 46 && CaptionFits(nnRefreshModels));
        CaptureValidationFrame(pages["神经网络训练"], Path.Combine(directory, "inference.png"));
    } catch (Exception ex) { valid = false; report.Add(ex.ToString()); }
    finally { if (csvRecorder != null) { csvRecorder.Stop().Wait(5000); csvRecorder = null; csvWriter = null; csvRecording = false; } }
    // The report is written whether or not the run failed.
    report.Add("overall=" + valid); File.WriteAllLines(Path.Combine(directory, "v13616-interaction-self-test.txt"), report, Encoding.UTF8); return valid;
}

/// <summary>
/// Coalesces requests into at most one posted update. Requests are skipped while choices are
/// changing, before the handle exists or while closing. The flag is cleared before updating, so a
/// request made during the update queues again.
/// </summary>
private void QueueSimulationVisibilityUpdate() {
    if (simulationChoicesChanging || simulationVisibilityQueued || !IsHandleCreated || formClosing) return;
    simulationVisibilityQueued = true;
    BeginInvoke((MethodInvoker)delegate {
        simulationVisibilityQueued = false;
        // Rechecked because the form may close or be disposed between posting and running.
        if (!formClosing && !IsDisposed) UpdateSimulationVisibility();
    });
}

internal bool V13617InteractionSelfTest(string directory) {
    Directory.CreateDirectory(directory);
    List<string> report = new List<string>(); bool valid = true;
    Action<string, bool> assert = (name, ok) => { report.Add(name + "=" + (ok ? "pass" : "fail")); if (!ok) valid = false; };
    // Pumps messages twice around a 10 ms sleep so timers and posted work get a turn.
    Action pump = () => { Application.DoEvents(); Thread.Sleep(10); Application.DoEvents(); };
    try {
        ShowNeuralTestWindow(Handle, 4); ShowPage("虚拟仿真", true); pump();
        Panel viewport = AllControls(pages["虚拟仿真"]).OfType<Panel>().Single(c => c.Name == "SimulationSettingsViewport");
        TableLayoutPanel stable = viewport.Controls.OfType<TableLayoutPanel>().Single();
        foreach (Size size in new[] { new Size(1900, 1680), new Size(1900, 1080), new Size(1280, 760) }) {
            ClientSize = size; Stopwatch wait = Stopwatch.StartNew();
            // Measuring only after resizeTimer stops (within 3 s) makes sure the resize layout has
            // been applied.
            while (resizeTimer.Enabled && wait.ElapsedMilliseconds < 3000) { Application.DoEvents(); Thread.Sleep(2); }
            if (resizeTimer.Enabled) throw new TimeoutException("窗口尺寸准备未完成");
            simulationType.SelectedIndex = 0; pump(); StationScrollReplacement.SynchronizeVisible(viewport); pump();
            int formWidth = viewport.ClientSize.Width, columnWidth = stable.Width; Rectangle modelBounds = simModel.Bounds, chartBounds = simChart.Bounds;
            int before = simulationVisibilityCommits;
            // As above, only the assignment repeats. Thirty switches end in guided mode and must
            // yield exactly one visibility commit, with no change in viewport width, column width,
            // or model and chart bounds.
            for (int i = 0; i < 30; i++) simulationType.SelectedIndex = i % 2; pump(); StationScrollReplacement.SynchronizeVisible(viewport); pump();
            assert("stableColumns_" + size.Width + "x" + size.Height, formWidth == viewport.ClientSize.Width && columnWidth == stable.Width && modelBounds == simModel.Bounds && chartBounds == simChart.Bounds);
            report.Add("geometry_" + size.Height + "=client " + formWidth + "->" + viewport.ClientSize.Width + "; form " + columnWidth + "->" + stable.Width + "; model " + modelBounds + "->" + simModel.Bounds + "; chart " + chartBounds + "->" + simChart.Bounds + "; display " + viewport.DisplayRectangle);
            assert("oneCommitForRapidFinalMode_" + size.Height, simulationVisibilityCommits - before == 1 && simQuantity.SelectedIndex == 3);
            assert("reservedScrollbar_" + size.Height, StationScrollReplacement.ScrollState(viewport).Contains("needV=True") && StationScrollReplacement.VisibleBarsCoverTheirReservedStrip(viewport));
            // The table must be tall enough for the sum of its row heights plus vertical padding.
            assert("allRowsFitContent_" + size.Height, stable.Height >= stable.RowStyles.Cast<RowStyle>().Sum(row => row.Height) + stable.Padding.Vertical);
        }
        // AutoScrollPosition reads back negative, hence the negation. After leaving and returning
        // to self-stable mode, the unchecked item and the 180 px offset (±1) must come back.
        simulationType.SelectedIndex = 0; pump(); simVisibility.SetItemChecked(0, false); pump(); viewport.AutoScrollPosition = new Point(0, 180); pump();
        int scroll = -viewport.AutoScrollPosition.Y; simulationType.SelectedIndex = 1; pump(); simulationType.SelectedIndex = 0; pump();
        assert("restoresModeSelectionAndScroll", simVisibility.GetItemChecked(0) == false && Math.Abs(-viewport.AutoScrollPosition.Y - scroll) <= 1);
        ClientSize = new Size(1900, 1080); pump(); CaptureValidationFrame(pages["虚拟仿真"], Path.Combine(directory, "self-stable.png"));
        simulationType.SelectedIndex = 1; pump(); CaptureValidationFrame(pages["虚拟仿真"], Path.Combine(directory, "guided.png"));
        using (NumericUpDown controlledValue = new NumericUpDown { Minimum = 0, Maximum = 100, Value = 10 })
        using (NumericUpDown derivedValue = new NumericUpDown { Minimum = 0, Maximum = 100, Value = 20 })
        using (StationCheckBox auto = new StationCheckBox())
        using (StationCheckBox deviceAuto = new StationCheckBox()) {
            // Both parameters use Property 0 and differ only in CameraControl, so they must count
            // as two groups. The expected result is values 11 and 21, the first editor enabled,
            // and the second disabled with its auto box checked.
            CameraParameter normal = new CameraParameter { Property = 0, Flags = 3 };
            CameraParameter controlled = new CameraParameter { Property = 0, CameraControl = true, Flags = 3 };
            int groups = RefreshCameraEditors(new[] { Tuple.Create(normal, controlledValue, auto), Tuple.Create(controlled, derivedValue, deviceAuto) },
                new[] { new CameraParameter { Property = 0, Value = 11, Flags = 3, CurrentFlags = 2 }, new CameraParameter { Property = 0, CameraControl = true, Value = 21, Flags = 3, CurrentFlags = 1 } });
            assert("readsDistinctDeviceControlGroupsWithoutApplying", groups == 2 && controlledValue.Value == 11 && derivedValue.Value == 21 && controlledValue.Enabled && !derivedValue.Enabled && deviceAuto.Checked);
        }
        assert("newStorageSelectionHasNeutralName", Path.GetFileName(StorageRootForSelection(directory)) == "WATERPOCKET");
    } catch (Exception ex) { valid = false; report.Add(ex.ToString()); }
    report.Add("overall=" + valid); File.WriteAllLines(Path.Combine(directory, "v13617-interaction-self-test.txt"), report, Encoding.UTF8); return valid;
}

internal static string SimulationGuideContent() {
    return string.Join("\r\n\r\n", new[] {
        "虚拟仿真计算说明",
        "一、可使用的计算程序",
        "内置计算支持自稳与制导，模型是 PID—喷管—舵机简化空气飞行模型。外部 .py/.m 用于自稳计算；制导模式使用内置计算。不支持直接加载任意仿真软件工程、Simulink 工程或不符合接口的脚本。",
        "二、外部 Python 接口",
        "选择兼容的 .py，并配置可用 Python 与 NumPy。模块必须提供 AttitudeSimulation、Vehicle、FirmwareLimits、DHPS380Servo、quaternion_to_euler_deg。AttitudeSimulation(gains, vehicle, limits, servo) 必须有 step()，以及 time_s、quaternion、omega_rad_s、servo_angle_deg、vehicle；Vehicle 提供 thrust_n 与 nozzle_lever_arm_m。导入模块时不要自动弹出绘图或开始无限循环，独立运行代码放在 __main__ 入口。",
        "地面站把三轴 Kp/Ki/Kd 传入 gains，按 roll、pitch、yaw 的键组织为 (Kp, Ki, Kd)。初始角通过 INITIAL_ANGLE_ERROR_DEG、初始角速度通过 INITIAL_RATE_DPS 写入模块；目标角由 attitude_setpoint_deg(time) 给出。SIMULATION_TIME_STEP_S 指定步长，适配器最多使用 0.01 s；continuous_deadband 由适配器替换，当前传入死区为零。脚本需实际使用这些接口，否则界面改参不会影响结果。仅把脚本中的某个变量改成与串口参数同名，并不能自动联动。",
        "Python 适配器读取模型姿态、角速度及舵机轴角；力矩按模型推力和力臂换算。位置、速度和加速度由适配器按既定空气飞行约定另行计算，不是导入脚本中任意平动模型的原样显示。",
        "三、外部 MATLAB / Octave 接口",
        "配置 matlab.exe 或 octave 程序并选择 .m。推荐函数 result = 文件名(wrgs)，文件名与入口函数名一致；wrgs.output_csv 是输出路径，wrgs.duration 是时长，wrgs.initial、wrgs.setpoint 是 Roll/Pitch/Yaw 三元组，wrgs.gains 按 Roll Kp/Ki/Kd、Pitch Kp/Ki/Kd、Yaw Kp/Ki/Kd 排列。也兼容 (output_csv, duration) 形式，或从工作区 wrgs 读取参数的脚本。",
        "程序自行写 CSV 到 wrgs.output_csv，或返回 table / 至少四列的数值矩阵。CSV 必须提供 time,roll,pitch,yaw；数值矩阵前四列按这个顺序使用。角度为度、时间为秒，至少两行且时间有序。只有确实输出的角速度、加速度、力矩、位置、速度等可选列才能展示为外部结果；缺失字段不代表真实零测量。任意自定义变量不自动生成对应调参控件。",
        "四、控制算法与模型边界",
        "内置自稳以期望姿态减实际姿态形成误差，姿态 PID 经喷管机构换算和舵机响应生成力矩，再积分角速度与姿态。内置制导按位置 PID → 速度 PID → 目标姿态/总推力 → 姿态 PID 运行。喷管机械偏角受机构限制，平动考虑重力；不计算水的浮力、阻力及真实飞行器全部非线性。",
        "外部程序可以自行实现其他控制算法，但必须满足上述输入输出接口。界面可视化依赖状态数据，不要求外部算法必须是 PID；若希望九个增益框能调参，程序就必须读取 wrgs.gains 或 Python gains，说明它们在该算法中的含义。地面站不会自动把板端控制器或真实硬件模型迁入仿真。",
        "五、能得到的可视化结果",
        "计算后可播放姿态/位置模型，查看已有的角度、加速度、速度和位置曲线，并导出完整计算数据、波形及图像。制导显示目标位置参考线和末点位置偏差。三维外观来自用户导入 OBJ，外观模型本身不提供动力学参数。结果仅代表当前算法、参数和模型假设，不能作为真实抗扰、安全或板端行为已验证的证明。外部计算当前有 120 秒等待上限，运行环境或接口不匹配时应按报错检查。"
    });
}

/// <summary>
/// Creates the toggle once and reuses it. A click flips the saved preference, refreshes the label
/// and state, then saves preferences asynchronously. The initial "off" caption is replaced at once
/// by UpdateMonitorMotionButton.
/// </summary>
private Button MonitorMotionPreferenceButton() {
    if (monitorMotionToggle == null) {
        monitorMotionToggle = B("监测动效：关闭", delegate { savedMonitorMotion = !savedMonitorMotion; UpdateMonitorMotionButton(); SaveAnimationPreferencesAsync(); });
        monitorMotionToggle.Name = "MonitorAmbientMotionToggle"; monitorMotionToggle.Width = 240;
    }
    UpdateMonitorMotionButton();
    return monitorMotionToggle;
}

private void UpdateMonitorMotionButton() {
    if (monitorMotionToggle == null) return;
    monitorMotionToggle.Text = savedMonitorMotion ? "监测动效：开启" : "监测动效：关闭";
    SetButtonState(monitorMotionToggle, savedMonitorMotion ? "positive" : "normal");
    // Starts the motion timer only when the preference is on and the monitor is full screen. This
    // method never stops it.
    if (savedMonitorMotion && monitorFullScreen) buttonMotionTimer.Start();
}

/// <summary>
/// Returns whether motion advanced on this tick. A pending handoff always advances. Ambient motion
/// otherwise needs full screen, the preference on, focus, load budget, a non-minimized window and
/// checkbox animations enabled.
/// </summary>
private bool AdvanceLightweightMonitorMotion() {
    bool motion = monitorHandoff != null || (monitorFullScreen && savedMonitorMotion && ContainsFocus && StationUiLoadBudget.AnimationAllowed && WindowState != FormWindowState.Minimized && StationCheckBox.AnimationsEnabled);
    if (!motion) return false;
    long elapsed = uiRefreshClock.ElapsedMilliseconds;
    if (monitorHandoff != null) AdvanceMonitorHandoff(elapsed);
    // MotionRequested is recomputed every tick, so the surface sees focus or budget changes even
    // while it is advanced only for a handoff.
    if (monitorSurface != null && monitorFullScreen) { monitorSurface.MotionRequested = savedMonitorMotion && ContainsFocus && StationUiLoadBudget.AnimationAllowed; monitorSurface.AdvanceMotion(elapsed); }
    return true;
}

/// <summary>
/// No bounds check; valid indexes are 0–3, matching the four slots LoadPwmDisplayNames fills.
/// </summary>
private string PwmDisplayName(int index) {
    return pwmDisplayNames[index];
}
/// <summary>
/// Reads a '|'-separated setting, treating null as empty. Parts beyond the fourth are ignored, and
/// missing parts fall back to the defaults.
/// </summary>
private void LoadPwmDisplayNames(string saved) {
    string[] parts = (saved ?? "").Split('|');
    for (int index = 0; index < 4; index++) {
        string value = index < parts.Length ? DecodeConfigText(parts[index], "") : "";
        string[] defaults = { "PE9", "PE11", "PD12", "PD13" };
        // A blank decoded value gets the slot default, so an all-blank slot 1 becomes "PE11".
        // Otherwise the value is trimmed and cut to 24 characters; a 30-character name keeps its
        // first 24.
        pwmDisplayNames[index] = string.IsNullOrWhiteSpace(value) ? defaults[index] : value.Trim().Substring(0, Math.Min(24, value.Trim().Length));
    }
}
}
}
