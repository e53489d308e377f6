using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// The one way pages are requested (navigation buttons, shortcuts, retry). Only the latest
        /// request is kept in queuedNavigation; a single dispatcher runs at a time, yields to the
        /// message loop before it starts and again after a cold page is built, and then shows the
        /// newest request.
        /// </summary>
        private async void RequestPageNavigation(string name)
        {
            if (formClosing || IsDisposed || string.IsNullOrEmpty(name)) return;
            navigationSelectionGeneration++;
            queuedNavigation = name;
            QueueAchievementExploration(name);
            if (navigationPreparing) return;
            navigationPreparing = true;
            try
            {
                await YieldNavigation();
                while (queuedNavigation != null && !formClosing && !IsDisposed)
                {
                    string target = queuedNavigation;
                    if (pageFactories.ContainsKey(target) && !pages.ContainsKey(target))
                    {
                        ShowNavigationLoading(target);
                        try { EnsurePage(target); }
                        catch (Exception error) { queuedNavigation = null; ShowNavigationFailure(target, error); break; }
                        await YieldNavigation();
                        if (!ReferenceEquals(queuedNavigation, target)) continue;
                    }
                    queuedNavigation = null;
                    ShowPage(target);
                }
            }
            finally { navigationPreparing = false; }
        }

        /// <summary>Posts a yield message; the navigation resumes when AdvanceNavigationPhase takes it.</summary>
        private Task YieldNavigation()
        {
            var resume = new TaskCompletionSource<bool>();
            navigationYields.Enqueue(resume);
            navigationDispatchQueued = true;
            BeginInvoke(new MethodInvoker(AdvanceNavigationPhase));
            return resume.Task;
        }

        /// <summary>Releases the oldest pending yield; with none pending it does nothing.</summary>
        private void AdvanceNavigationPhase()
        {
            if (navigationYields.Count > 0) navigationYields.Dequeue().TrySetResult(true);
            navigationDispatchQueued = navigationYields.Count > 0;
        }

        /// <summary>Ends every page and tab transition at once, leaving the real pages in view.</summary>
        private void FinishPageTransitions()
        {
            if (pageTransitionCurtain != null) pageTransitionCurtain.Finish();
            if (pageTransitionSpare != null) pageTransitionSpare.Finish();
            foreach (TabTransitionState state in tabTransitions.Values) state.Finish();
        }

        /// <summary>A key the navigation filter hands on (Q/E), handled as the window's own shortcut.</summary>
        private bool CanNavigateFromKeyboard(Keys key)
        {
            KeyEventArgs shortcut = new KeyEventArgs(key);
            HandleGlobalShortcut(this, shortcut);
            return shortcut.Handled;
        }

        /// <summary>Shows the last rows of the parameter grid, where new parameters are added.</summary>
        private void ScrollParameterGridToBottom()
        {
            if (boardParameterGrid.Rows.Count > 0) boardParameterGrid.FirstDisplayedScrollingRowIndex = boardParameterGrid.Rows.Count - 1;
        }

        private bool UnifiedNavigationFrameRendered { get { return IsNavigationIdle(); } }

        /// <summary>
        /// With a startup animation the window stays transparent while the pages warm up behind
        /// it; WarmNextView reveals the station once the animation is done and entered.
        /// </summary>
        private void PresentStartup()
        {
            startupAnimation.Raise();
            startupFirstFrameReady = true;
            QueueViewWarmup();
        }

        /// <summary>Without a startup animation the first frame is the station itself.</summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (startupAnimation != null) return;
            Opacity = 1.0;
            startupRevealed = true;
            startupFirstFrameReady = true;
            QueueViewWarmup();
            QueueStartupReminder();
        }
    }
}
