/*
 * Discovers serial ports, connects, disconnects or switches the main serial link, and loads
 * recorded telemetry files either into a separate replay window or into the live buffers and
 * chart. Port refreshes and connection attempts each take a number from an increasing counter
 * (portRefreshId, connectionAttemptId). After each await, a result whose number is no longer
 * current is dropped. Blocking work runs through StationDiagnostics.Run and is awaited: port
 * enumeration, opening and disposing ports, and file parsing. Each resumption checks formClosing
 * and IsDisposed before touching controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

using System.Windows.Forms.DataVisualization.Charting;
namespace WaterRocketGroundStation {
	public partial class MainFormV2 {
		/// <summary>
		/// A refresh that started later changes portRefreshId, so this call's token no longer
		/// matches and its results are discarded. The sender button is disabled for the duration
		/// and re-enabled in finally.
		/// </summary>
		private async void RefreshPorts(object sender, EventArgs e) {
			portRefreshId++;
			int token = portRefreshId;
			// The text is captured before the await, so it can still be restored if the box is
			// empty when the refresh returns.
			string displayPort = portBox.Text;
			var button = sender as Button;
			if (button != null) button.Enabled = false;
			try {
				Tuple<string[], Dictionary<string, bool>> refreshed = await StationDiagnostics.Run(RefreshPortSnapshot, "RefreshPorts");
				if (formClosing || IsDisposed || token != portRefreshId) return;
				string[] names = refreshed.Item1;
				bluetoothOutgoingPorts.Clear();
				foreach (KeyValuePair<string, bool> item in refreshed.Item2)
					bluetoothOutgoingPorts[item.Key] = item.Value;

				string oldPort = string.IsNullOrWhiteSpace(portBox.Text) ? displayPort : portBox.Text;
				// The list is rebuilt only when the names differ in content or order, so an
				// unchanged list keeps an open dropdown and avoids flicker. The dropdown is closed
				// before its items are cleared.
				if (!portBox.Items.Cast<object>().Select(Convert.ToString).SequenceEqual(names)) {
					if (portBox.DroppedDown)
						portBox.DroppedDown = false;
					portBox.BeginUpdate();
					try {
						portBox.Items.Clear();
						portBox.Items.AddRange(names.Cast<object>().ToArray());
					} finally {
						portBox.EndUpdate();
					}
					ConfigureThemeCombo(portBox);
				}
				// The saved port stays as text while it is not listed, as the serial page restores it.
				bool keepSaved = oldPort.Length > 0 && string.Equals(oldPort, savedPort, StringComparison.OrdinalIgnoreCase);
				if (portBox.Items.Count > 0) {
					// The old port is kept if it is listed or is the saved port; otherwise the
					// first item is used. Example: old "COM5", items {COM3, COM4}, not saved,
					// selects "COM3".
					portBox.Text = portBox.Items.Contains(oldPort) || keepSaved ? oldPort : portBox.Items[0].ToString();
					UpdatePortHint();
				} else {
					portBox.Text = keepSaved ? oldPort : "";
					// The message is set only while no port is open, so an active connection's
					// status is not overwritten.
					if (!serial.IsOpen) serialDetail.Text = "状态：未发现串口，请检查蓝牙配对和驱动";
				}
			} catch (Exception ex) {
				StationDiagnostics.RecordException("RefreshPorts", ex);
				// The error is shown only if this is still the current refresh and the form is
				// alive.
				if (!formClosing && !IsDisposed && token == portRefreshId)
					serialDetail.Text = "状态：刷新串口失败：" + ex.Message;
			} finally {
				if (button != null && !button.IsDisposed) button.Enabled = true;
			}
		}

		/// <summary>
		/// A non-null sender with a reconnect scheduled only cancels that reconnect. While an
		/// attempt is running, further calls return at once.
		/// </summary>
		private async void ToggleConnection(object sender, EventArgs e) {
			if (sender != null && reconnectScheduled) {
				await CancelAutomaticReconnect();
				return;
			} else if (connectionAttempting) {
				return;
			}
			if (parameterSendBusy) {
				parameterSendCancelRequested = true;
				SetConnectionUi("● 正在等待参数发送结束\n" + portBox.Text.Trim(), Color.DeepSkyBlue,
							    "状态：正在等待调参批次退出后再切换连接",
							    "等待调参结束…", Color.FromArgb(20, 105, 160));
				// Waits up to 60 × 50 ms, about 3 s, for the parameter batch to see the cancel
				// flag. It continues even if the batch is still busy afterwards.
				for (int i = 0; i < 60 && parameterSendBusy && !IsDisposed && !formClosing; i++)
					await Task.Delay(50);
				if (IsDisposed || formClosing) return;
			}
			// A non-null sender clears any pending automatic reconnect before acting.
			if (sender != null) {
				pendingReconnectPort = "";
				reconnectScheduled = false;
				serialReconnectTimer.Stop();
			}
			string targetPort = portBox.Text.Trim();
			int attemptId = 0;
			try {
				if (serial.IsOpen) {
					var previous = serial; string previousPort = previous.PortName;
					bool switching = !string.Equals(previousPort, targetPort, StringComparison.OrdinalIgnoreCase);
					connectionAttempting = true;
					connectButton.Enabled = !string.IsNullOrEmpty(pendingReconnectPort);
					attemptId = ++connectionAttemptId;
					if (sender != null) reconnectScheduled = false;
					// The placeholder swap and the generation bump happen together under the lock.
					// The old port is disposed afterwards, outside the lock and off the UI thread.
					lock (serialCommandLock) {
						serial = CreateSerialPlaceholder();
						serialGeneration++;
					}
					SetConnectionUi(switching ? "● 正在切换\n" + previousPort + " → " + targetPort : "● 正在断开\n" + previousPort,
								    Color.DeepSkyBlue,
								    switching ? "状态：正在后台释放旧串口并切换到 " + targetPort : "状态：正在后台释放串口 " + previousPort,
								    switching ? "正在切换…" : "正在断开…", Color.FromArgb(20, 105, 160));
					// COM close 可能为传统蓝牙设备执行短暂 Drain；绝不在 UI 线程阻塞。
					await StationDiagnostics.Run(() => previous.Dispose(), "ToggleConnection");
					boardCommandChannelReady = false;
					StopLiveWavePlotting();
					// Targeting the same port (case-insensitive) means disconnect. Because
					// attemptId is current, finally clears the attempt flags.
					if (!switching) {
						SetConnectionUi("● 已断开连接\n" + previousPort, Color.OrangeRed,
									    "状态：串口已断开连接（" + previousPort + "）",
									    "重新连接", Color.FromArgb(15, 64, 91));
						return;
					}
				}

				// A port absent from the system list throws IOException, which the catch turns
				// into a friendly message.
				string[] before = SerialPort.GetPortNames();
				if (!before.Any(p => string.Equals(p, targetPort, StringComparison.OrdinalIgnoreCase)))
					throw new IOException("系统中不存在端口 " + targetPort);
				// Non-numeric baud text makes int.Parse throw, which is reported through the
				// catch.
				int baud = int.Parse(baudBox.Text.Trim());
				// The switching path has already claimed an attempt id; only a fresh connect
				// claims one here.
				if (!connectionAttempting) {
					connectionAttempting = true;
					connectButton.Enabled = !string.IsNullOrEmpty(pendingReconnectPort);
					attemptId = ++connectionAttemptId;
				}
				receivedTelemetrySinceManualConnect = false;
				SetConnectionUi("● 正在连接\n" + targetPort, Color.DeepSkyBlue,
							    "状态：正在打开蓝牙串口…", "正在连接…", Color.FromArgb(20, 105, 160));
				// ReceivedBytesThreshold stays at its default of 1: Mono's setter throws
				// NotImplementedException.
				var candidate = new SerialPort(targetPort, baud, Parity.None, 8, StopBits.One) {
					Handshake = Handshake.None, DtrEnable = false, RtsEnable = false,
					ReadTimeout = 250, WriteTimeout = 250,
					ReadBufferSize = 262144
				};
				candidate.DataReceived += SerialData;
				candidate.ErrorReceived += SerialError;
				serialSignal = new SerialSignalMonitor();
				serialSignalPort = candidate;
				Exception openError = null;
				// Open failures are stored in openError instead of faulting the task, then
				// rethrown after the await so the UI-side catch reports them.
				Task openTask = StationDiagnostics.Run(() => {
					try { candidate.Open(); }
					catch (Exception ex) { openError = ex; }
				}, "ToggleConnection");
				// 传统蓝牙可能在系统分配端口后较长时间才完成 TCL_IOCTL_BLUETOOTH_PORT_CONNECT。
				// 蓝牙 COM 的 DSR 可以提前亮起，不能把它当成协议连接完成。
				// 2 秒是统一的 UI/连接超时；后台 open 必须继续到成功或设备侧 0x10C 超时。
				Task completed = await Task.WhenAny(openTask, Task.Delay(2000));
				// On the 2 s timeout the method returns without activating or disposing the
				// candidate. The open task keeps running, and the continuation only records a
				// fault.
				if (completed != openTask) {
					// The timeout message is shown only if no newer attempt has started.
					if (attemptId == connectionAttemptId) {
						SetConnectionUi("● 2 秒暂未连接\n" + targetPort, Color.OrangeRed,
										"状态：2 秒内未建立蓝牙串口，后台将继续等待；稍后成功会自动切换为 ANO 正常接收",
										"重新连接",
										Color.FromArgb(150, 45, 45));
					}
					GC.KeepAlive(openTask.ContinueWith(t => {
						if (t.IsFaulted)
							StationDiagnostics.RecordException("ToggleConnection.Open", t.Exception);
					}));
					return;
				}
				await openTask;
				if (openError != null) {
					DisposeSerialCandidate(candidate);
					throw openError;
				}
				// If a newer attempt started or the form is closing, this opened port is stale and
				// is disposed instead of activated.
				if (attemptId != connectionAttemptId || formClosing) {
					DisposeSerialCandidate(candidate);
					return;
				}
				if (!candidate.IsOpen) throw new IOException("串口未进入打开状态");
				ActivateSerialCandidate(candidate, targetPort, attemptId);
				return;
			} catch (Exception ex) {
				StationDiagnostics.RecordException("ToggleConnection", ex);
				// attemptId 0 means the failure came before an attempt was claimed (missing port
				// or bad baud on a fresh connect), so it is always reported.
				if (attemptId == 0 || attemptId == connectionAttemptId) {
					string msg = FriendlySerialError(ex, targetPort);
					SetConnectionUi("● 连接失败\n" + targetPort, Color.OrangeRed,
									"状态：" + msg, "连接", Color.FromArgb(150, 45, 45));
					new ToolTip().Show(msg, connectButton, 0, connectButton.Height, 1200);
				}
			} finally {
				// Only the current attempt clears the flags, so a stale attempt that finishes late
				// does not unlock the button during a newer one.
				if (attemptId == 0 || attemptId == connectionAttemptId) {
					connectionAttempting = false;
					connectButton.Enabled = true;
				}
			}
		}

		/// <summary>
		/// The replay window gets its own sample list and is non-modal, so the live telemetry
		/// buffers are left untouched.
		/// </summary>
		private async void OpenHistoricalReplay(object sender, EventArgs e) {
			var dialog = new OpenFileDialog {
				Filter = "遥测记录|*.wrw;*.tee;*.csv|WRW 波形|*.wrw|旧 TEE|*.tee|CSV|*.csv",
				InitialDirectory = Path.Combine(dataDir, "波形"),
				Title = "选择要独立回放的历史遥测文件"
			};
			if (dialog.ShowDialog() != DialogResult.OK) return;
			var control = sender as Control;
			string oldText = control == null ? "" : control.Text;
			try {
				if (control != null) { control.Enabled = false; control.Text = "正在准备回放…"; }
				List<Sample> imported = await StationDiagnostics.Run(() => LoadTable(dialog.FileName), "OpenHistoricalReplay");
				if (formClosing || IsDisposed) return;
				var replay = new HistoricalReplayForm(imported, dialog.FileName);
				replay.Show(this); // 非模态：追赶成就和实时遥测继续运行
			} catch (Exception ex) {
				StationDiagnostics.RecordException("OpenHistoricalReplay", ex);
				ShowLargeMessage("历史回放", "无法打开历史文件：\r\n" + ex.Message);
			} finally {
				if (control != null && !control.IsDisposed) { control.Text = oldText; control.Enabled = true; }
			}
		}

		private async void LoadTee(object sender, EventArgs e) {
			// The ticket is taken before the dialog. After a load with more than one sample it
			// becomes achievementWaveTicket; otherwise that is set to -1.
			int achievementTicket = AchievementTicket();
			OpenFileDialog d = new OpenFileDialog { Filter = "波形记录|*.wrw;*.tee|WRW 波形|*.wrw|旧 TEE|*.tee|CSV|*.csv", InitialDirectory = Path.Combine(dataDir, "波形") };
			if (d.ShowDialog() != DialogResult.OK) return;
			var control = sender as Control;
			string oldText = control == null ? "" : control.Text;
			try {
				// Live plotting stops before telemetry and waveTelemetry are replaced with the
				// imported samples.
				StopLiveWavePlotting();
				if (control != null) { control.Enabled = false; control.Text = "正在读取…"; }
				List<Sample> imported = await StationDiagnostics.Run(() => LoadTable(d.FileName), "LoadTee");
				if (formClosing || IsDisposed) return;
				ApplyRecordedUserNames(RecordedUserNames.Read(d.FileName));
				telemetry.Clear(); telemetry.AddRange(imported);
				waveTelemetry.Clear(); waveTelemetry.AddRange(imported);
				ClearChart(waveChart);
				viewingHistoricalData = true;
				// The stride thins the track. For example, 10,000 samples give a stride of 2, so
				// only even indices are considered, and below 8,000 samples every index is
				// considered. Only samples with differential GPS are kept. They are plotted as
				// longitude/latitude when HasGps is set, otherwise as Position x/y.
				int pathStride = Math.Max(1, imported.Count / 4000);
				path.SetTrack(imported.Where((sample, index) => index % pathStride == 0 && sample.HasDifferentialGps)
										      .Select(sample => sample.HasGps ? new PointF((float)sample.Longitude, (float)sample.Latitude)
										                                               : new PointF((float)sample.Position[0], (float)sample.Position[1])));
				// The view jumps to the tail and is scaled before the render rebuild, then scaled
				// again after it.
				waveFollowTail = true; waveScroll.SetValue(waveScroll.Maximum); ApplyWaveScale();
				RebuildSingleWaveRenderForCurrentView();
				ApplyWaveScale();
				achievementWaveTicket = imported.Count > 1 ? achievementTicket : -1;
			} catch (Exception ex) { StationDiagnostics.RecordException("LoadTee", ex); StationMessageBox.Show("读取失败：" + ex.Message, Text); }
			finally { if (control != null && !control.IsDisposed) { control.Text = oldText; control.Enabled = true; } }
		}
	}
}
