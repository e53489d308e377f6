/*
 * Holds a fixed, read-only catalogue of achievements, each pairing a string key with a Chinese
 * title and a one-line hint telling the user which action earns it. Entries are built once in a
 * static array and are never changed afterwards, since every property has a private setter and the
 * constructor is private.
 */
using System;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// One achievement the introduction page lists. Ids are the ones RecordAchievement is called
    /// with; "explore_" + module follows achievementModules.
    /// </summary>
    internal sealed class StationAchievement
    {
        /// <summary>
        /// The only unique field: the titles repeat, because both "explore_analysis" and "analysis"
        /// read "数据分析", so only the Id tells entries apart.
        /// </summary>
        internal string Id { get; private set; }
        internal string Title { get; private set; }
        internal string Hint { get; private set; }

        /// <summary>
        /// Private, so the 22 entries of Items are the only instances that can exist.
        /// </summary>
        private StationAchievement(string id, string title, string hint) { Id = id; Title = title; Hint = hint; }

        /// <summary>
        /// The array order is the listing order; every Id occurs once, and each "explore_" entry
        /// names one page or mode.
        /// </summary>
        internal static readonly StationAchievement[] Items =
        {
            new StationAchievement("navigation", "快捷导航", "用 Alt+数字键切换到另一个页面。"),
            new StationAchievement("tabs", "标签切换", "用 Q / E 键切换页面内的标签页。"),
            new StationAchievement("explore_status", "飞控状态", "打开飞控状态页面。"),
            new StationAchievement("explore_wave", "数据波形", "打开数据波形页面。"),
            new StationAchievement("explore_video", "视频跟踪", "打开视频跟踪页面。"),
            new StationAchievement("explore_analysis", "数据分析", "打开数据分析页面。"),
            new StationAchievement("explore_nn", "神经网络训练", "打开神经网络训练页面。"),
            new StationAchievement("explore_sim", "虚拟仿真", "打开虚拟仿真页面。"),
            new StationAchievement("explore_path", "飞行路径", "打开飞行路径页面。"),
            new StationAchievement("explore_serial", "串口通讯", "打开串口通讯页面。"),
            new StationAchievement("explore_settings", "程序设置", "打开程序设置页面。"),
            new StationAchievement("explore_guide", "地面站介绍", "打开地面站介绍页面。"),
            new StationAchievement("explore_monitor", "实时监测", "进入实时监测模式。"),
            new StationAchievement("parameters", "参数方案", "导入并应用一份参数方案。"),
            new StationAchievement("csv_record", "实时记录", "完成一次实时 CSV 记录。"),
            new StationAchievement("history", "历史波形", "读取一个波形文件并查看。"),
            new StationAchievement("analysis", "数据分析", "载入数据并计算控制指标。"),
            new StationAchievement("simulation", "完成仿真", "完成一次虚拟仿真。"),
            new StationAchievement("script", "仿真脚本", "选择一个 Python 或 MATLAB 仿真脚本。"),
            new StationAchievement("camera", "摄像头", "连接摄像头并预览。"),
            new StationAchievement("nn_collect", "数据收集", "为神经网络收集一组数据。"),
            new StationAchievement("nn_infer", "模型预测", "用训练好的模型完成一次预测。")
        };
    }
}
