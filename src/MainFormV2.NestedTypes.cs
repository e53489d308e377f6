/*
 * Static lookup tables and small private nested types that the rest of MainFormV2 shares: a map
 * from display names to keys, parallel arrays of column names and labels, a chart colour palette,
 * and state holders for tab transitions, button fitting, waveform envelopes and rendering,
 * imported board parameters, series appearance and cached metadata. Most nested types only hold
 * fields. The ones with behaviour are TabTransitionState, which finishes both transition layers
 * together; WaveEnvelope, which starts each tracked channel at -1; and FailingCsvWriter, a
 * StreamWriter whose WriteLine(string) always throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Maps each display name to a short lowercase key; the values are also distinct, so
        /// inverting the map would lose no entries.
        /// </summary>
        private static readonly Dictionary<string, string> achievementModules = new Dictionary<string, string> { { "飞控状态", "status" }, { "数据波形", "wave" }, { "视频跟踪", "video" }, { "数据分析", "analysis" }, { "神经网络训练", "nn" }, { "虚拟仿真", "sim" }, { "飞行路径", "path" }, { "串口通讯", "serial" }, { "程序设置", "settings" }, { "地面站介绍", "guide" } };
        /// <summary>
        /// Fixed column order with 54 entries: attitude angles, their targets and rates,
        /// accelerations, torques, position, altitude, velocities, latitude and longitude, four PWM
        /// outputs, magnetometer, twelve user slots, an SBUS online flag and ten SBUS channels.
        /// </summary>
        private static readonly string[] NnColumnNames = new[] { "roll", "pitch", "yaw", "target_roll", "target_pitch", "target_yaw", "rate_roll", "rate_pitch", "rate_yaw", "accel_x", "accel_y", "accel_z", "torque_roll", "torque_pitch", "torque_yaw", "position_x_m", "position_y_m", "position_z_m", "altitude", "vx", "vy", "vz", "latitude", "longitude", "pwm_pe9_us", "pwm_pe11_us", "pwm_pd12_us", "pwm_pd13_us", "mag_x", "mag_y", "mag_z", "user1", "user2", "user3", "user4", "user5", "user6", "user7", "user8", "user9", "user10", "user11", "user12", "sbus_active", "sbus1", "sbus2", "sbus3", "sbus4", "sbus5", "sbus6", "sbus7", "sbus8", "sbus9", "sbus10" };
        /// <summary>
        /// Parallel to NnColumnNames, where entry i begins with name i followed by a full-width
        /// parenthesised description and unit, so the two arrays must be edited together to keep
        /// their indexes aligned.
        /// </summary>
        private static readonly string[] NnColumnLabels = new[] { "roll（横滚角 °）", "pitch（俯仰角 °）", "yaw（偏航角 °）", "target_roll（期望横滚 °）", "target_pitch（期望俯仰 °）", "target_yaw（期望偏航 °）", "rate_roll（横滚角速度 °/s）", "rate_pitch（俯仰角速度 °/s）", "rate_yaw（偏航角速度 °/s）", "accel_x（加速度X m/s²）", "accel_y（加速度Y m/s²）", "accel_z（加速度Z m/s²）", "torque_roll（横滚力矩）", "torque_pitch（俯仰力矩）", "torque_yaw（偏航力矩）", "position_x_m（位置X m）", "position_y_m（位置Y m）", "position_z_m（位置Z m）", "altitude（高度 m）", "vx（X向速度 m/s）", "vy（Y向速度 m/s）", "vz（Z向速度 m/s）", "latitude（纬度 °）", "longitude（经度 °）", "pwm_pe9_us（PE9 PWM μs）", "pwm_pe11_us（PE11 PWM μs）", "pwm_pd12_us（PD12 PWM μs）", "pwm_pd13_us（PD13 PWM μs）", "mag_x（磁力计X LSB）", "mag_y（磁力计Y LSB）", "mag_z（磁力计Z LSB）", "user1（用户数据1）", "user2（用户数据2）", "user3（用户数据3）", "user4（用户数据4）", "user5（用户数据5）", "user6（用户数据6）", "user7（用户数据7）", "user8（用户数据8）", "user9（用户数据9）", "user10（用户数据10）", "user11（用户数据11）", "user12（用户数据12）", "sbus_active（遥控器在线）", "sbus1（遥控通道1）", "sbus2（遥控通道2）", "sbus3（遥控通道3）", "sbus4（遥控通道4）", "sbus5（遥控通道5）", "sbus6（遥控通道6）", "sbus7（遥控通道7）", "sbus8（遥控通道8）", "sbus9（遥控通道9）", "sbus10（遥控通道10）" };
        /// <summary>
        /// Holds eight colours, so code that indexes this array by series number has valid indexes
        /// only from 0 to 7.
        /// </summary>
        private static readonly Color[] SeriesColors = {
            Color.Lime, Color.OrangeRed, Color.DeepSkyBlue, Color.Yellow,
            Color.Magenta, Color.Cyan, Color.White, Color.Orange
        };

        private sealed class TabTransitionState
        {
            /// <summary>
            /// Both layers are created with the state object, so neither field starts null.
            /// </summary>
            public PageTransitionLayer Active = new PageTransitionLayer();
            public PageTransitionLayer Spare = new PageTransitionLayer();
            public TabControl Tabs;
            public TabPage Requested;
            public int Generation;
            /// <summary>
            /// Finishes both layers and clears the pending page in one step; Generation rises on
            /// every call, so a value captured before Finish differs from the one after it.
            /// </summary>
            public void Finish() { Active.Finish(); Spare.Finish(); Requested = null; Generation++; }
        }
        private sealed class ButtonFitState
        {
            public string Text;
            public Size Size;
            public Font Font;
            public Padding Padding;
            public float Scale, Design;
            public int FlowWidth;
            public DockStyle Dock;
        }

        private sealed class WaveEnvelope
        {
            /// <summary>
            /// All four arrays are fixed at 31 entries regardless of WaveChannelCount.
            /// </summary>
            public readonly int[] First = new int[31];
            public readonly int[] Last = new int[31];
            public readonly int[] Min = new int[31];
            public readonly int[] Max = new int[31];
            public WaveEnvelope()
            {
                // Only the first WaveChannelCount slots become -1, and higher slots stay 0; a
                // WaveChannelCount above 31 would make this loop throw IndexOutOfRangeException.
                for (int c = 0; c < WaveChannelCount; c++) First[c] = Last[c] = Min[c] = Max[c] = -1;
            }
        }
        private sealed class WaveRenderState
        {
            internal Sample First;
            internal Sample Last;
            internal int Count;
            internal int Budget;
            internal double Minimum;
            internal double Maximum;
            internal string Channels;
        }
        private sealed class ImportedBoardParameter
        {
            public string Name;
            public string Value;
            public string ValueType;
            public int? Order;
            /// <summary>
            /// The flag is stored apart from the nullable Color, so the two can be set
            /// independently of each other.
            /// </summary>
            public bool HasColor;
            public Color? Color;
            public string Description;
        }

        private sealed class FailingCsvWriter : StreamWriter
        {
            internal FailingCsvWriter() : base(new MemoryStream()) { }
            /// <summary>
            /// Every call to WriteLine(string) throws an IOException instead of writing, and the
            /// MemoryStream passed to the base constructor is not reachable from outside.
            /// </summary>
            public override void WriteLine(string value) { throw new IOException("模拟持续记录磁盘错误"); }
        }

        private sealed class WaveAppearance
        {
            internal WaveAppearance(Color color, ChartDashStyle dash) { Color = color; Dash = dash; }
            internal Color Color;
            internal ChartDashStyle Dash;
        }

        private sealed class NnMetadataCacheEntry
        {
            internal DateTime Modified;
            internal long Length;
            /// <summary>
            /// Values are untyped objects, so each reader must cast them to the expected type.
            /// </summary>
            internal Dictionary<string, object> Data;
        }
    }
}
