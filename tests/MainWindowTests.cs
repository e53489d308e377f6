using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WaterRocketGroundStation;
using Xunit;

/// <summary>
/// The main window as the program's start creates it, driven through its own buttons and keys.
/// Settings go to a folder of the test's own.
/// </summary>
public class MainWindowTests
{
    internal static MainFormV2 OpenMainWindow()
    {
        // A fresh data folder for every window, so settings saved by one test never reach the
        // next.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "wrgs-tests-" + Guid.NewGuid().ToString("N")));
        var form = new MainFormV2("飞控状态", true);
        form.Show();
        // Lets the shown window run its queued startup work before the test drives it.
        Pump(500);
        return form;
    }

    internal static void Pump(int milliseconds, Func<bool> done = null)
    {
        var clock = Stopwatch.StartNew();
        // Runs the message loop until done holds or the time runs out. A timeout returns quietly,
        // so callers assert afterwards.
        while (clock.ElapsedMilliseconds < milliseconds && (done == null || !done())) { Application.DoEvents(); Thread.Sleep(10); }
    }

    internal static T Field<T>(object owner, string name)
    {
        // Only private or internal instance fields are found. A wrong name makes GetField return
        // null and the cast throw.
        return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }

    internal static IEnumerable<Control> Tree(Control root)
    {
        yield return root;
        // Depth-first with the root first, so First picks the outermost match.
        foreach (Control child in root.Controls) foreach (Control c in Tree(child)) yield return c;
    }

    /// <summary>Opens a page from its navigation button and waits until it is shown.</summary>
    internal static void OpenPage(MainFormV2 form, string page)
    {
        Tree(form).OfType<Button>().First(b => (b.Tag as string) == page).PerformClick();
        Pump(4000, () => Field<string>(form, "currentPageName") == page && !Field<bool>(form, "navigationPreparing"));
        Assert.Equal(page, Field<string>(form, "currentPageName"));
    }

    /// <summary>Calls a private method of the window; its own exception reaches the test unwrapped.</summary>
    internal static object Call(object owner, string name, params object[] args)
    {
        try { return owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).Invoke(owner, args); }
        catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
    }

    internal static void Key(MainFormV2 form, Keys key)
    {
        // Calls the window's handler directly, with the form as sender, instead of sending a real
        // key press.
        form.GetType().GetMethod("HandleGlobalShortcut", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { form, new KeyEventArgs(key) });
    }

    [Fact]
    public void EveryPageOpensFromItsNavigationButtonInBothThemesAndTheMonitorModeOpensAndCloses()
    {
        using (MainFormV2 form = OpenMainWindow())
        {
            string[] pages = { "飞控状态", "数据波形", "视频跟踪", "数据分析", "神经网络训练", "虚拟仿真", "飞行路径", "串口通讯", "程序设置", "地面站介绍" };
            Button[] navigation = Tree(form).OfType<Button>().Where(b => pages.Contains(b.Tag as string)).ToArray();
            Assert.Equal(pages.Length, navigation.Length);
            Button themeToggle = Tree(form).OfType<Button>().Single(b => b.Text == "切换浅色");
            foreach (bool light in new[] { false, true })
            {
                foreach (Button button in navigation)
                {
                    button.PerformClick();
                    Pump(4000, () => Field<string>(form, "currentPageName") == (string)button.Tag && !Field<bool>(form, "navigationPreparing"));
                    Assert.Equal((string)button.Tag, Field<string>(form, "currentPageName"));
                    Assert.True(Field<Dictionary<string, Panel>>(form, "pages")[(string)button.Tag].Visible);
                }
                // Toggled only after the dark pass. The toggle after the loop then brings the dark
                // theme back.
                if (!light) { themeToggle.PerformClick(); Pump(300); Assert.True(Field<bool>(form, "lightThemeActive")); }
            }
            themeToggle.PerformClick(); Pump(300);
            Assert.False(Field<bool>(form, "lightThemeActive"));

            Tree(form).OfType<Button>().Single(b => b.Name == "EnterMonitoringMode").PerformClick();
            // monitorHandoff returning to null marks the end of the transition, not just its
            // start.
            Pump(4000, () => Field<bool>(form, "monitorFullScreen") && Field<object>(form, "monitorHandoff") == null);
            Assert.Equal("监测模式", Field<string>(form, "currentPageName"));
            Key(form, Keys.Escape);
            Pump(4000, () => !Field<bool>(form, "monitorFullScreen") && Field<object>(form, "monitorHandoff") == null);
            // 地面站介绍 is also the last page the loop opened.
            Assert.Equal("地面站介绍", Field<string>(form, "currentPageName"));
            form.Close();
            Pump(300);
        }
    }
}
