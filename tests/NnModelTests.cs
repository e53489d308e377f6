using System;
using System.IO;
using WaterRocketGroundStation;
using Xunit;

public class NnModelTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "wrgs_nnmodel_test_" + Guid.NewGuid().ToString("N"));

    public NnModelTests() { Directory.CreateDirectory(dir); }
    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

    NnModel Write(string json)
    {
        string path = Path.Combine(dir, "model.json");
        File.WriteAllText(path, json.Replace('\'', '"'));
        return NnModel.Load(path);
    }

    [Fact]
    public void DirectModelNormalisesInputsAppliesHiddenActivationAndRestoresOutputUnits()
    {
        var model = Write(@"{
            'format': 'nn_model_v1', 'mode': 'direct',
            'input_columns': ['time', 'x'], 'output_columns': ['y'],
            'input_mean': [1, 2], 'input_std': [2, 4], 'output_mean': [10], 'output_std': [3],
            'activation': 'tanh',
            'networks': [ { 'layers': [
                { 'weights': [[0.5, -0.25], [1, 1]], 'biases': [0.1, -2] },
                { 'weights': [[2, -1]], 'biases': [0.5] } ] } ],
            'val_rmse_total': 0.1, 'val_r2_total': 0.9, 'val_groups': [] }");

        double[] y = model.Predict(new[] { 3.0, 10.0 });

        // Normalised input (1, 2); hidden tanh(0.1), tanh(1); linear output; then * 3 + 10.
        double expected = (2 * Math.Tanh(0.1) - Math.Tanh(1.0) + 0.5) * 3 + 10;
        Assert.Single(y);
        Assert.Equal(expected, y[0], 12);
        Assert.Equal(2, model.InputCount);
        Assert.Equal(new[] { "y" }, model.OutputColumns);
        // A direct model has no state, step or dt column.
        Assert.Empty(model.StateColumns);
        Assert.Equal("", model.DtColumn);
        Assert.Equal(0.0, model.IntegratorStep);
    }

    [Fact]
    public void IncrementalModelAveragesEnsembleAndKeepsOutputLayerLinear()
    {
        var model = Write(@"{
            'format': 'nn_model_v1', 'mode': 'incremental',
            'input_columns': ['dt', 'roll', 'mass'], 'output_columns': ['roll'],
            'state_columns': ['roll'], 'dt_column': 'dt', 'integrator_step': 0.05,
            'input_mean': [0, 0, 0], 'input_std': [1, 1, 1], 'output_mean': [0], 'output_std': [0.5],
            'activation': 'relu',
            'networks': [
                { 'layers': [
                    { 'weights': [[1, 1, 1], [-1, -1, -1]], 'biases': [0, 0] },
                    { 'weights': [[1, 1]], 'biases': [0] } ] },
                { 'layers': [
                    { 'weights': [[0, -1, 0]], 'biases': [0] } ] } ] }");

        Assert.Equal("incremental", model.Mode);
        Assert.Equal("dt", model.DtColumn);
        Assert.Equal(new[] { "roll" }, model.StateColumns);
        Assert.Equal(0.05, model.IntegratorStep);
        Assert.Equal(3, model.InputCount);

        double[] y = model.Predict(new[] { 0.05, 2.0, -1.0 });

        // Member 1: relu(1.05), relu(-1.05) = 0, output 1.05. Member 2 has only its output
        // layer, which stays linear: -2. Average -0.475, times the output std 0.5.
        Assert.Equal(-0.2375, y[0], 12);
    }
}
