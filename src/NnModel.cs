using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// A trained feed-forward network read from model.json, which nn_training/nn_training.py
    /// writes. The file is one JSON object (UTF-8, numbers with '.' as decimal point):
    ///
    ///   "format"           "nn_model_v1"
    ///   "mode"             "direct" or "incremental"
    ///   "input_columns"    [names]  order of the vector given to Predict; in direct mode it
    ///                               starts with "time"
    ///   "output_columns"   [names]  order of the vector Predict returns
    ///   "state_columns"    [names]  incremental: the inputs that are also outputs (the previous
    ///                               state); may be [] or absent in direct mode
    ///   "dt_column"        name     incremental: the input that carries the step length; "" or
    ///                               absent in direct mode
    ///   "integrator_step"  h        incremental: the fixed step in seconds the network was
    ///                               trained on; 0 or absent in direct mode
    ///   "input_mean", "input_std"   [numbers, one per input]   x' = (x - mean) / std
    ///   "output_mean", "output_std" [numbers, one per output]  y = y' * std + mean
    ///                               (std is never 0: the script writes 1 for a constant column)
    ///   "activation"       "tanh", "relu", "sigmoid" or "linear": applied after every layer
    ///                               but the last, which is always linear
    ///   "networks"         [ { "layers": [ { "weights": [[w]], "biases": [b] }, ... ] }, ... ]
    ///                               one entry per ensemble member (one when --ensembles 1);
    ///                               the members' normalised outputs are averaged. "weights" has
    ///                               one row per neuron of the layer and one column per neuron of
    ///                               the layer before (PyTorch's Linear.weight layout), so the
    ///                               layer computes z = W·a + b.
    ///   "val_rmse_total", "val_r2_total", "val_groups"  validation results; only shown in the
    ///                               inference page's model information, not read here.
    ///
    /// In incremental mode one Predict call gives the change of each output over one step of
    /// integrator_step seconds (the dt input set to that step); the inference page adds each change
    /// to the input column of the same name and repeats.
    /// </summary>
    public sealed class NnModel
    {
        private sealed class Layer
        {
            internal double[][] Weights;
            internal double[] Biases;
        }

        public string Mode { get; private set; }
        public string[] InputColumns { get; private set; }
        public string[] OutputColumns { get; private set; }
        public string[] StateColumns { get; private set; }
        public string DtColumn { get; private set; }
        public double IntegratorStep { get; private set; }
        public int InputCount { get { return InputColumns.Length; } }

        private double[] inputMean, inputStd, outputMean, outputStd;
        private string activation;
        private List<Layer[]> networks;

        public static NnModel Load(string path)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var d = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            var model = new NnModel();
            model.Mode = d.ContainsKey("mode") ? Convert.ToString(d["mode"], CultureInfo.InvariantCulture) : "direct";
            model.InputColumns = Names(d, "input_columns");
            model.OutputColumns = Names(d, "output_columns");
            // The three incremental keys are optional, because a direct model has no state, step
            // or dt input.
            model.StateColumns = Names(d, "state_columns");
            model.DtColumn = d.ContainsKey("dt_column") && d["dt_column"] != null ? Convert.ToString(d["dt_column"], CultureInfo.InvariantCulture) : "";
            model.IntegratorStep = d.ContainsKey("integrator_step") ? Number(d["integrator_step"]) : 0.0;
            model.inputMean = Numbers(d["input_mean"]);
            model.inputStd = Numbers(d["input_std"]);
            model.outputMean = Numbers(d["output_mean"]);
            model.outputStd = Numbers(d["output_std"]);
            model.activation = d.ContainsKey("activation") ? Convert.ToString(d["activation"], CultureInfo.InvariantCulture) : "tanh";
            model.networks = new List<Layer[]>();
            foreach (object net in NnJson.Arr(d["networks"]))
            {
                var layers = NnJson.Arr(((Dictionary<string, object>)net)["layers"]).Select(delegate(object o)
                {
                    var layer = (Dictionary<string, object>)o;
                    return new Layer { Weights = NnJson.Arr(layer["weights"]).Select(Numbers).ToArray(), Biases = Numbers(layer["biases"]) };
                }).ToArray();
                model.networks.Add(layers);
            }
            return model;
        }

        /// <summary>
        /// Takes one raw value per input column, in InputColumns order, and returns one raw value
        /// per output column. The inputs are normalised, run through every ensemble member, the
        /// members' outputs are averaged and the average is mapped back to output units.
        /// </summary>
        public double[] Predict(double[] input)
        {
            var x = new double[inputMean.Length];
            for (int i = 0; i < x.Length; i++) x[i] = (input[i] - inputMean[i]) / inputStd[i];
            var sum = new double[outputMean.Length];
            foreach (Layer[] layers in networks)
            {
                double[] a = x;
                for (int l = 0; l < layers.Length; l++)
                {
                    Layer layer = layers[l];
                    var z = new double[layer.Biases.Length];
                    for (int n = 0; n < z.Length; n++)
                    {
                        double s = layer.Biases[n];
                        double[] row = layer.Weights[n];
                        for (int k = 0; k < row.Length; k++) s += row[k] * a[k];
                        // Every layer but the last goes through the activation.
                        z[n] = l < layers.Length - 1 ? Activate(s) : s;
                    }
                    a = z;
                }
                for (int o = 0; o < sum.Length; o++) sum[o] += a[o];
            }
            var y = new double[sum.Length];
            for (int o = 0; o < y.Length; o++) y[o] = sum[o] / networks.Count * outputStd[o] + outputMean[o];
            return y;
        }

        private double Activate(double v)
        {
            switch (activation)
            {
                case "relu": return v > 0 ? v : 0;
                case "sigmoid": return 1.0 / (1.0 + Math.Exp(-v));
                case "linear": return v;
                default: return Math.Tanh(v);
            }
        }

        private static string[] Names(Dictionary<string, object> d, string key)
        {
            if (!d.ContainsKey(key)) return new string[0];
            return NnJson.Arr(d[key]).Select(o => Convert.ToString(o, CultureInfo.InvariantCulture)).ToArray();
        }

        private static double[] Numbers(object value)
        {
            return NnJson.Arr(value).Select(Number).ToArray();
        }

        private static double Number(object value)
        {
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Helpers for the dictionaries JavaScriptSerializer returns.</summary>
    internal static class NnJson
    {
        /// <summary>
        /// A JSON array as object[]. Deserialize&lt;Dictionary&lt;string, object&gt;&gt; gives
        /// arrays as ArrayList and DeserializeObject gives object[]; both come back as object[].
        /// null gives an empty array.
        /// </summary>
        internal static object[] Arr(object value)
        {
            if (value == null) return new object[0];
            var array = value as object[];
            if (array != null) return array;
            var list = value as IEnumerable;
            // A string is enumerable too, but it is one value, not an array of characters.
            if (list != null && !(value is string)) return list.Cast<object>().ToArray();
            return new object[] { value };
        }
    }
}
