/*
 * Exercises the attitude simulator and the OBJ model loader. Most tests call Simulator.Run through
 * the Step helper, which holds all other arguments fixed and runs until T = 6. They then check
 * where the angles end, how fast they rise, and how kicks and dead bands act. One test drives
 * Simulator.RunGuided toward a target position. The last test writes a small OBJ file to the temp
 * folder and loads it into a RocketModelControl.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using WaterRocketGroundStation;
using Xunit;

public class SimulationTests
{
    static readonly double[] Zero = { 0, 0, 0 };

    /// <summary>
    /// Applies the same kp to all three axes. A null deadband or initial falls back to zeros and
    /// null perturbations to an empty list, so tests differ only in what they pass.
    /// </summary>
    static List<Sample> Step(double kp, double[] desired, double[] deadband = null, List<PerturbationEvent> perturbations = null, double[] initial = null)
    {
        return Simulator.Run(true, 6, initial ?? Zero, new[] { kp, kp, kp }, new[] { 0.1, 0.1, 0.1 }, new[] { 0.25, 0.25, 0.25 },
            deadband ?? Zero, desired, perturbations ?? new List<PerturbationEvent>());
    }

    /// <summary>
    /// Returns T of the first sample whose angle on that axis reaches level; First throws if the
    /// run never gets there, failing the test instead of giving a time.
    /// </summary>
    static double TimeToReach(List<Sample> run, int axis, double level)
    {
        return run.First(s => s.Angle[axis] >= level).T;
    }

    [Fact]
    public void StepInDesiredAngleIsFollowedOnEveryAxis()
    {
        List<Sample> run = Step(1.5, new[] { 10.0, -8.0, 20.0 });
        // The last sample must sit at T = 6, and each axis must end within ±0.5 of its own target.
        Sample last = run.Last();
        Assert.Equal(6, last.T, 6);
        Assert.InRange(last.Angle[0], 9.5, 10.5);
        Assert.InRange(last.Angle[1], -8.5, -7.5);
        Assert.InRange(last.Angle[2], 19.5, 20.5);
        Assert.Equal(10.0, last.Setpoint[0]);
    }

    [Fact]
    public void LargerKpRisesFaster()
    {
        // The same 10° step on axis 0 with kp 0.5 and 2.0, timed to 9°, which is 90 % of the step.
        double slow = TimeToReach(Step(0.5, new[] { 10.0, 0, 0 }), 0, 9);
        double fast = TimeToReach(Step(2.0, new[] { 10.0, 0, 0 }), 0, 9);
        Assert.True(fast < slow, "fast " + fast + " slow " + slow);
    }

    [Fact]
    public void PerturbationKicksTheAttitudeAndIsRejected()
    {
        var kick = new List<PerturbationEvent> { new PerturbationEvent { Time = 2, Angles = new[] { 0.0, 15.0, 0.0 } } };
        List<Sample> run = Step(1.5, Zero, null, kick);
        // Axis 1 is still 0 just before the kick at T = 2. The 1e-9 slack lets the sample at T = 2
        // be found even if summed time steps land a hair below 2, and that sample must carry the
        // 15° jump.
        Assert.Equal(0, run.First(s => s.T >= 1.99).Angle[1], 3);
        Assert.InRange(run.First(s => s.T >= 2 - 1e-9).Angle[1], 14, 16);
        Assert.InRange(run.Last().Angle[1], -0.5, 0.5);
    }

    [Fact]
    public void ErrorInsideTheDeadBandIsLeftAlone()
    {
        // Axis 0 starts 3° off inside a 5° band and must stay at 3. Axis 1 starts just as far off
        // with no band and must be pulled back to 0.
        List<Sample> held = Step(1.5, Zero, new[] { 5.0, 0, 0 }, null, new[] { 3.0, 3.0, 0 });
        Assert.Equal(3, held.Last().Angle[0], 6);
        Assert.InRange(held.Last().Angle[1], -0.5, 0.5);
    }

    [Fact]
    public void GuidedRunMovesTowardTheTargetPosition()
    {
        var guidance = new GuidanceConfig
        {
            TargetPosition = new[] { 4.0, -3.0, 6.0 },
            PositionKp = new[] { 0.8, 0.8, 0.8 }, PositionKi = new double[3], PositionKd = new double[3],
            VelocityKp = new[] { 1.5, 1.5, 1.5 }, VelocityKi = new double[3], VelocityKd = new double[3]
        };
        List<Sample> run = Simulator.RunGuided(true, 20, Zero, new[] { 1.5, 1.5, 1.5 }, new[] { 0.1, 0.1, 0.1 }, new[] { 0.25, 0.25, 0.25 },
            Zero, new[] { 0.0, 0.0, 30.0 }, new List<PerturbationEvent>(), guidance);
        Sample last = run.Last();
        // Miss is the straight-line distance from the final position to the target; ending at (4,
        // -3, 6.3) would give 0.3.
        double miss = Math.Sqrt(Enumerable.Range(0, 3).Sum(i => Math.Pow(last.Position[i] - guidance.TargetPosition[i], 2)));
        Assert.True(miss < 0.5, "miss " + miss);
        Assert.InRange(last.Angle[2], 29.5, 30.5);
    }

    static string WriteObj(string text)
    {
        // The GUID in "N" form keeps runs from sharing a file, and UTF8Encoding(false) writes no
        // byte-order mark ahead of the first line.
        string path = Path.Combine(Path.GetTempPath(), "wrgs_sim_test_" + Guid.NewGuid().ToString("N") + ".obj");
        File.WriteAllText(path, text, new UTF8Encoding(false));
        return path;
    }

    [Fact]
    public void LoadObjCountsVerticesAndFaces()
    {
        // A square pyramid: a quad base, four triangles (one with negative indices, one with
        // v/vt/vn entries), and a face naming a vertex that does not exist.
        string path = WriteObj("# pyramid\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nv 0.5 0.5 1\nvt 0 0\nvn 0 0 1\n" +
            "f 1 2 3 4\nf 1 2 5\nf 2/1/1 3/1/1 5/1/1\nf -3 -2 -1\nf 4 1 5\nf 1 2 9\n");
        try
        {
            var model = new RocketModelControl();
            model.LoadObj(path);
            // There are five v lines. Of the six f lines, the one naming vertex 9 is not counted,
            // while negative indices (-3 -2 -1 → vertices 3, 4, 5) and v/vt/vn entries are
            // accepted.
            Assert.Equal(5, model.VertexCount);
            Assert.Equal(5, model.FaceCount);
            Assert.Contains("wrgs_sim_test_", model.ModelName);

            // The file is loaded again after setting the limit: all vertices are kept but only two
            // faces.
            model.RenderFaceLimit = 2;
            model.LoadObj(path);
            Assert.Equal(5, model.VertexCount);
            Assert.Equal(2, model.FaceCount);

            model.ClearModel();
            Assert.Equal(0, model.VertexCount);
            Assert.Equal(0, model.FaceCount);
        }
        finally { File.Delete(path); }
    }
}
