using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2
    {
        /// <summary>
        /// The fade between the pages of one TabControl, the counterpart of the page curtain in
        /// ShowPage. Deselecting covers the tab's page area with a solid theme cover (switches in
        /// quick succession keep the cover already shown); SelectedIndexChanged reveals the new
        /// page through RevealPreparedPage. A switch that never arrives (Selecting cancelled)
        /// releases its cover on the next message-loop turn.
        /// </summary>
        private sealed class TabTransitionBinding
        {
            public TabControl Tabs;
            public MainFormV2 Owner;
            public TabTransitionState State;
            /// <summary>Frame generation of the cover taken for a switch still expected.</summary>
            private long coveredGeneration = -1;

            public void OnDeselecting(object sender, TabControlCancelEventArgs e)
            {
                if (e.Cancel || State == null || Tabs.IsDisposed) return;
                State.Requested = null;
                if (!Owner.CanAnimateContent() || !Tabs.Visible || !Tabs.IsHandleCreated || !Owner.content.IsHandleCreated) return;
                Rectangle area = Owner.content.RectangleToClient(Tabs.RectangleToScreen(Tabs.DisplayRectangle));
                if (area.Width < 2 || area.Height < 2) return;
                if (!(State.Active.HasFrame && State.Active.Bounds == area && State.Active.HoldTheme()))
                {
                    PageTransitionLayer spare = State.Spare;
                    if (spare.Parent != Owner.content) Owner.content.Controls.Add(spare);
                    spare.TransitionReport = Owner.ReportPageTransition;
                    spare.Bounds = area;
                    spare.BackColor = Tabs.SelectedTab != null ? Tabs.SelectedTab.BackColor : Owner.bg;
                    spare.CoverTheme();
                    if (!spare.HasFrame) return;
                    // The layers swap roles, as the page curtain does: the old cover becomes the
                    // spare and is finished.
                    State.Spare = State.Active;
                    State.Active = spare;
                    State.Spare.Finish();
                }
                long generation = coveredGeneration = State.Active.FrameGeneration;
                PageTransitionLayer cover = State.Active;
                Owner.BeginInvoke(new MethodInvoker(delegate
                {
                    // Still waiting for this switch after the events have run: it was cancelled.
                    if (coveredGeneration == generation && ReferenceEquals(cover, State.Active) && cover.FrameGeneration == generation && cover.HasFrame)
                    {
                        coveredGeneration = -1;
                        cover.Finish();
                    }
                }));
            }

            public void OnSelecting(object sender, TabControlCancelEventArgs e)
            {
                if (State == null) return;
                State.Requested = e.Cancel ? null : e.TabPage;
            }

            public void OnSelectedIndexChanged(object sender, EventArgs e)
            {
                if (State == null || Tabs.IsDisposed) return;
                TabPage page = Tabs.SelectedTab;
                State.Requested = page;
                coveredGeneration = -1;
                if (page == null || !State.Active.HasFrame) return;
                int generation = State.Generation;
                Owner.RevealPreparedPage(page, State.Active, () => !Tabs.IsDisposed && State.Generation == generation && Tabs.SelectedTab == page);
            }

            /// <summary>A cover sized for the old bounds would no longer line up.</summary>
            public void OnSizeChanged(object sender, EventArgs e)
            {
                if (State != null && (State.Active.HasFrame || State.Spare.HasFrame)) State.Finish();
            }

            public void OnDisposed(object sender, EventArgs e)
            {
                if (State == null) return;
                State.Finish();
                Owner.tabTransitions.Remove(Tabs);
                State.Active.Dispose();
                State.Spare.Dispose();
            }
        }
    }

    /// <summary>
    /// Hover and press colours of a smooth-UI button: the colour it rests at, the colour shown
    /// now, the colour it is heading to, and whether the pointer is over it.
    /// </summary>
    internal sealed class ButtonMotionState
    {
        public Color Resting;
        public Color Current;
        public Color Target;
        public bool Hovered;
    }

    /// <summary>
    /// The user-visible values of a control tree: text, check state, selection and numeric value
    /// of each input, so a failed operation can put a page back as it was.
    /// </summary>
    internal sealed class ControlSnapshot
    {
        private readonly List<Action> restore = new List<Action>();

        public ControlSnapshot(Control root)
        {
            foreach (Control control in root.DescendantsAndSelf())
            {
                Control target = control;
                if (target is TextBoxBase || target is Label)
                {
                    string text = target.Text;
                    restore.Add(() => target.Text = text);
                }
                var check = target as CheckBox;
                if (check != null) { CheckState state = check.CheckState; restore.Add(() => check.CheckState = state); }
                var radio = target as RadioButton;
                if (radio != null) { bool value = radio.Checked; restore.Add(() => radio.Checked = value); }
                var combo = target as ComboBox;
                if (combo != null)
                {
                    int index = combo.SelectedIndex; string text = combo.Text;
                    restore.Add(() => { if (index < combo.Items.Count) combo.SelectedIndex = index; if (combo.DropDownStyle != ComboBoxStyle.DropDownList) combo.Text = text; });
                }
                var list = target as ListBox;
                if (list != null && list.SelectionMode == SelectionMode.One)
                {
                    int index = list.SelectedIndex;
                    restore.Add(() => { if (index < list.Items.Count) list.SelectedIndex = index; });
                }
                var number = target as NumericUpDown;
                if (number != null) { decimal value = number.Value; restore.Add(() => number.Value = Math.Max(number.Minimum, Math.Min(number.Maximum, value))); }
                var track = target as TrackBar;
                if (track != null) { int value = track.Value; restore.Add(() => track.Value = Math.Max(track.Minimum, Math.Min(track.Maximum, value))); }
            }
        }

        /// <summary>Puts the captured values back; controls disposed since are skipped.</summary>
        public void Restore()
        {
            foreach (Action action in restore)
            {
                try { action(); }
                catch (ObjectDisposedException) { }
            }
        }
    }

    /// <summary>
    /// Decides whether background motion may run, from how late the UI timer is and how long its
    /// work takes. The delays are averaged (each new one weighs half), so one slow frame does not
    /// pause anything, a run of slow frames does, and a few quick frames lift it again. The
    /// throttle starts at 120 ms and ends below 60 ms, so it does not flicker at the edge.
    /// </summary>
    internal static class StationUiLoadBudget
    {
        private const double ThrottleMs = 120, RecoverMs = 60;
        private static double averageMs;
        private static bool throttled;

        public static bool AnimationAllowed { get { return !throttled; } }

        public static void NoteDelay(double milliseconds)
        {
            averageMs += (Math.Max(0, milliseconds) - averageMs) * 0.5;
            if (!throttled && averageMs >= ThrottleMs) throttled = true;
            else if (throttled && averageMs < RecoverMs) throttled = false;
        }

        public static void ResetForTest()
        {
            averageMs = 0;
            throttled = false;
        }
    }

    /// <summary>
    /// Animations that may outlive the main window's own timers. The startup animation session
    /// registers here while it runs; Stop ends it when the main window closes.
    /// </summary>
    internal static class MainFormAnimationLifetime
    {
        private static readonly List<StartupAnimationSession> running = new List<StartupAnimationSession>();

        internal static void Register(StartupAnimationSession session)
        {
            if (!running.Contains(session)) running.Add(session);
        }

        internal static void Unregister(StartupAnimationSession session)
        {
            running.Remove(session);
        }

        public static void Stop()
        {
            foreach (StartupAnimationSession session in running.ToArray()) session.Stop();
            running.Clear();
        }
    }

    /// <summary>
    /// Folder choice with a title, starting in the current folder when it exists. Returns null
    /// when the user cancels.
    /// </summary>
    internal static class StationFolderPicker
    {
        public static string Choose(IWin32Window owner, string title, string initialPath)
        {
            using (var dialog = new FolderBrowserDialog { Description = title, ShowNewFolderButton = true })
            {
                if (!string.IsNullOrEmpty(initialPath) && Directory.Exists(initialPath)) dialog.SelectedPath = initialPath;
                return dialog.ShowDialog(owner) == DialogResult.OK && !string.IsNullOrEmpty(dialog.SelectedPath) ? dialog.SelectedPath : null;
            }
        }
    }
}
