using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// One model of the neural-network page: its folder, the collection page settings it keeps
    /// while another model is on screen, the dataset it is collecting and its background training.
    /// The fields used by the sampling hook (Collecting, CollectWriter, the Collect* lists, Hz,
    /// StartT, LastT, LinkT0, LinkFrames, FramesWritten) are read and written under the form's
    /// nnLock.
    /// </summary>
    internal sealed class NnSessionInfo
    {
        internal string Name { get; set; }
        /// <summary>The model folder; datasets live in its 数据集 subfolder.</summary>
        internal string Dir { get; set; }
        /// <summary>未训练, 收集中, 训练中, 训练完成, 训练失败, 已中断 or one of the 已打包 states.</summary>
        internal string State { get; set; }
        internal bool Packed { get; set; }
        internal bool HasModel { get; set; }

        // Collection page settings of this model, restored when it is selected again.
        internal List<string> InputSel { get; private set; }
        internal List<string> OutputSel { get; private set; }
        internal List<KeyValuePair<string, double>> CustomConsts { get; private set; }
        internal double CollectHz { get; set; }
        internal string DatasetName { get; set; }

        // The dataset being collected. The column arrays are fixed when collection starts, so
        // every row matches the header written then.
        internal bool Collecting { get; set; }
        internal StreamWriter CollectWriter { get; set; }
        internal string CollectCsvPath { get; set; }
        internal string CollectMetaPath { get; set; }
        internal string[] CollectInputs { get; set; }
        internal string[] CollectOutputs { get; set; }
        internal List<KeyValuePair<string, double>> CollectConstants { get; set; }
        internal List<KeyValuePair<string, double>> CollectOutputConsts { get; set; }
        /// <summary>Rate rows are written at; faster frames are decimated.</summary>
        internal double Hz { get; set; }
        /// <summary>Board time of the first frame, NaN until it arrives.</summary>
        internal double StartT { get; set; }
        /// <summary>Relative time of the last written row, negative infinity before the first.</summary>
        internal double LastT { get; set; }
        /// <summary>Relative time the link-rate count started at, NaN until then.</summary>
        internal double LinkT0 { get; set; }
        /// <summary>Every frame received while collecting, written or decimated.</summary>
        internal int LinkFrames { get; set; }
        internal int FramesWritten { get; set; }

        // Background training.
        internal Process TrainProcess { get; set; }
        /// <summary>Percent, 0 to 100.</summary>
        internal double Progress { get; set; }
        internal bool Interrupted { get; set; }
        internal string LogText { get; set; }

        internal NnSessionInfo()
        {
            Name = "";
            Dir = "";
            State = "未训练";
            InputSel = new List<string>();
            OutputSel = new List<string>();
            CustomConsts = new List<KeyValuePair<string, double>>();
            // 20 Hz is also the collection page's rate when no model is selected.
            CollectHz = 20;
            DatasetName = "";
            CollectCsvPath = "";
            CollectMetaPath = "";
            CollectInputs = new string[0];
            CollectOutputs = new string[0];
            CollectConstants = new List<KeyValuePair<string, double>>();
            CollectOutputConsts = new List<KeyValuePair<string, double>>();
            Hz = 20;
            StartT = double.NaN;
            LastT = double.NegativeInfinity;
            LinkT0 = double.NaN;
            LogText = "";
        }

        /// <summary>The model list shows the name with the state after it.</summary>
        public override string ToString()
        {
            return string.IsNullOrEmpty(State) ? Name : Name + "  ·  " + State;
        }
    }

    /// <summary>One column of the input or output lists; Name is the CSV column, Display the text shown.</summary>
    internal sealed class NnTrainColumnItem
    {
        internal string Name { get; set; }
        internal string Display { get; set; }
        public override string ToString() { return Display ?? Name ?? ""; }
    }

    /// <summary>One dataset: Path is its metadata .json (the .csv sits beside it); Shared marks the shared library.</summary>
    internal sealed class NnDatasetItem
    {
        internal string Path { get; set; }
        internal string Text { get; set; }
        internal bool Shared { get; set; }
        public override string ToString() { return Text ?? ""; }
    }

    /// <summary>One model folder holding a model.json, listed on the inference page.</summary>
    internal sealed class NnModelItem
    {
        internal string Path { get; set; }
        internal string Text { get; set; }
        public override string ToString() { return Text ?? ""; }
    }

    /// <summary>What importing a CSV into the shared dataset library produced: the dataset name and its row count.</summary>
    internal sealed class NnCsvImportResult
    {
        internal string Name { get; set; }
        internal int Rows { get; set; }
    }
}
