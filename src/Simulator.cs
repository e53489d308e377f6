using System;
using System.Collections.Generic;
using System.Linq;
using WaterRocketGroundStation.SimulationV2;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// One entry of the simulation page's perturbation table: at Time (s) the attitude is kicked by
    /// Angles (roll, pitch, yaw in degrees).
    /// </summary>
    public class PerturbationEvent
    {
        public double Time;
        public double[] Angles = new double[3];
    }

    /// <summary>
    /// Position and velocity loops of the guided simulation, per axis X, Y, Z (Z is height). The
    /// position loop turns position error into a target velocity, the velocity loop turns velocity
    /// error into a target acceleration and total thrust.
    /// </summary>
    public class GuidanceConfig
    {
        public double[] TargetPosition = new double[3];
        public double[] PositionKp = new double[3], PositionKi = new double[3], PositionKd = new double[3];
        public double[] VelocityKp = new double[3], VelocityKi = new double[3], VelocityKd = new double[3];
    }

    /// <summary>
    /// The built-in "PID—喷管—舵机" simulation: attitude PID per axis → nozzle servo → torque →
    /// rate and attitude, with translation under thrust and gravity; and the attitude metrics that
    /// the analysis pages show for recorded or simulated samples.
    /// </summary>
    public static class Simulator
    {
        static readonly string[] AxisNames = { "ROLL", "PITCH", "YAW" };

        /// <summary>
        /// Self-stabilising run. The attitude follows the desired angles; dead bands are degrees of
        /// error the controller ignores. With servoLag the nozzle follows its command through the
        /// servo's lag and speed limit, otherwise it takes the command at once.
        /// </summary>
        public static List<Sample> Run(bool servoLag, double duration, double[] initialAngles, double[] kp, double[] ki, double[] kd,
            double[] deadband, double[] desired, IEnumerable<PerturbationEvent> perturbations)
        {
            return Simulate(servoLag, duration, initialAngles, kp, ki, kd, deadband, desired, perturbations, null);
        }

        /// <summary>
        /// Guided run: position PID → velocity PID → target attitude and total thrust → attitude
        /// PID. Only the yaw of the desired angles is used; roll and pitch come from the guidance.
        /// </summary>
        public static List<Sample> RunGuided(bool servoLag, double duration, double[] initialAngles, double[] kp, double[] ki, double[] kd,
            double[] deadband, double[] desired, IEnumerable<PerturbationEvent> perturbations, GuidanceConfig guidance)
        {
            return Simulate(servoLag, duration, initialAngles, kp, ki, kd, deadband, desired, perturbations, guidance);
        }

        static List<Sample> Simulate(bool servoLag, double duration, double[] initialAngles, double[] kp, double[] ki, double[] kd,
            double[] deadband, double[] desired, IEnumerable<PerturbationEvent> perturbations, GuidanceConfig guidance)
        {
            var body = new RocketBody(initialAngles);
            var attitude = new AxisPid[3];
            for (int i = 0; i < 3; i++) attitude[i] = new AxisPid(kp[i], ki[i], kd[i], RocketBody.NozzleLimitDeg[i]);
            AxisPid[] position = null, velocity = null;
            if (guidance != null)
            {
                position = new AxisPid[3]; velocity = new AxisPid[3];
                for (int i = 0; i < 3; i++)
                {
                    position[i] = new AxisPid(guidance.PositionKp[i], guidance.PositionKi[i], guidance.PositionKd[i], RocketBody.SpeedLimit[i]);
                    velocity[i] = new AxisPid(guidance.VelocityKp[i], guidance.VelocityKi[i], guidance.VelocityKd[i], RocketBody.AccelerationLimit);
                }
            }
            List<PerturbationEvent> events = (perturbations ?? Enumerable.Empty<PerturbationEvent>()).OrderBy(x => x.Time).ToList();
            int nextEvent = 0;
            int steps = (int)Math.Round(Math.Max(0, duration) / RocketBody.Dt);
            var result = new List<Sample>(steps + 1);
            double[] setpoint = new double[3], command = new double[3];
            double thrust = RocketBody.Mass * RocketBody.Gravity;
            for (int step = 0; step <= steps; step++)
            {
                double t = step * RocketBody.Dt;
                // A perturbation kicks the attitude at the first step at or after its time.
                while (nextEvent < events.Count && events[nextEvent].Time <= t + 1e-9)
                {
                    for (int i = 0; i < 3; i++) body.Angle[i] += events[nextEvent].Angles[i];
                    nextEvent++;
                }
                if (guidance == null)
                    for (int i = 0; i < 3; i++) setpoint[i] = desired[i];
                else
                    thrust = Guide(body, guidance, position, velocity, desired[2], setpoint);
                for (int i = 0; i < 3; i++)
                    command[i] = attitude[i].Update(DeadBand(setpoint[i] - body.Angle[i], deadband[i]), -body.Rate[i]);
                result.Add(body.Snapshot(t, setpoint, command));
                if (step < steps) body.Step(command, thrust, servoLag);
            }
            return result;
        }

        /// <summary>
        /// One pass of the guidance loops. Fills the attitude setpoint (roll and pitch tilt the
        /// thrust toward the wanted acceleration, yaw is the given heading) and returns the thrust.
        /// </summary>
        static double Guide(RocketBody body, GuidanceConfig guidance, AxisPid[] position, AxisPid[] velocity, double yaw, double[] setpoint)
        {
            double[] wanted = new double[3];
            for (int i = 0; i < 3; i++)
            {
                // The derivative of the position error is minus the velocity (the target stands
                // still).
                double targetVelocity = position[i].Update(guidance.TargetPosition[i] - body.Position[i], -body.Velocity[i]);
                double error = targetVelocity - body.Velocity[i];
                wanted[i] = velocity[i].Update(error, velocity[i].Slope(error));
            }
            // The thrust must supply the wanted acceleration plus gravity.
            double fx = wanted[0], fy = wanted[1], fz = wanted[2] + RocketBody.Gravity;
            fz = Math.Max(fz, 0.2 * RocketBody.Gravity);
            double psi = yaw * Math.PI / 180;
            double forward = fx * Math.Cos(psi) + fy * Math.Sin(psi), side = fx * Math.Sin(psi) - fy * Math.Cos(psi);
            double magnitude = Math.Sqrt(fx * fx + fy * fy + fz * fz);
            double pitch = Math.Atan2(forward, fz) * 180 / Math.PI;
            double roll = Math.Asin(Math.Max(-1, Math.Min(1, side / magnitude))) * 180 / Math.PI;
            setpoint[0] = Clamp(roll, RocketBody.TiltLimitDeg);
            setpoint[1] = Clamp(pitch, RocketBody.TiltLimitDeg);
            setpoint[2] = yaw;
            return Math.Max(RocketBody.MinThrust, Math.Min(RocketBody.MaxThrust, RocketBody.Mass * magnitude));
        }

        /// <summary>
        /// Continuous dead band: errors inside the band count as zero and larger errors are reduced
        /// by the band, so the control does not jump at its edge.
        /// </summary>
        static double DeadBand(double error, double band)
        {
            if (band <= 0) return error;
            return Math.Abs(error) <= band ? 0 : error - Math.Sign(error) * band;
        }

        static double Clamp(double value, double limit) { return Math.Max(-limit, Math.Min(limit, value)); }

        /// <summary>
        /// Attitude metrics of one axis. The error is the angle's deviation from the reference; a
        /// NaN reference means the zero attitude, the stable attitude of a self-stabilising flight.
        /// Overshoot, rise and settling follow the analysis guide (extra peak over the initial
        /// deviation, first time within 10 % of it, time after which it stays within 2 % and 1°).
        /// MaxServo and Saturation stay NaN: they come from the board's PWM feedback only. Delay is
        /// the time from the first step of the setpoint to the angle's first move toward it.
        /// </summary>
        public static Metric Calculate(List<Sample> data, int axis, double reference)
        {
            double basis = double.IsNaN(reference) ? 0 : reference;
            var metric = new Metric
            {
                Axis = AxisNames[axis],
                Overshoot = double.NaN, Rise = double.NaN, Settle = double.NaN, Steady = double.NaN,
                MaxError = double.NaN, Rmse = double.NaN, Iae = double.NaN, Ise = double.NaN,
                MaxServo = double.NaN, Saturation = double.NaN, Delay = double.NaN
            };
            var valid = (data ?? new List<Sample>()).Where(x => !double.IsNaN(x.Angle[axis]) && !double.IsInfinity(x.Angle[axis])).ToList();
            if (valid.Count < 2) { metric.Grade = "数据不足"; return metric; }
            List<double> errors = valid.Select(x => x.Angle[axis] - basis).ToList();
            // Mean sample spacing, as in the guided metrics.
            double dt = Math.Max(0, (valid.Last().T - valid[0].T) / (valid.Count - 1));
            metric.MaxError = errors.Max(x => Math.Abs(x));
            metric.Rmse = Math.Sqrt(errors.Average(x => x * x));
            metric.Iae = errors.Sum(x => Math.Abs(x)) * dt;
            metric.Ise = errors.Sum(x => x * x) * dt;
            int count = Math.Max(1, errors.Count / 10);
            metric.Steady = errors.Skip(errors.Count - count).Average();
            double initial = Math.Max(1e-6, Math.Abs(errors[0]));
            metric.Overshoot = Math.Max(0, (metric.MaxError - initial) / initial * 100);
            int riseIndex = errors.FindIndex(x => Math.Abs(x) <= initial * .1);
            metric.Rise = riseIndex >= 0 ? valid[riseIndex].T - valid[0].T : double.NaN;
            // Walking back from the end finds the last sample outside the band in one pass.
            double band = Math.Max(1, initial * .02);
            int lastOutside = errors.FindLastIndex(x => Math.Abs(x) > band);
            metric.Settle = lastOutside < errors.Count - 1 ? valid[lastOutside + 1].T - valid[0].T : double.NaN;
            metric.Delay = Delay(valid, axis);
            metric.Grade = metric.Rmse < 2 ? "自稳良好" : metric.Rmse < 5 ? "自稳正常" : "自稳需整定";
            return metric;
        }

        static double Delay(List<Sample> valid, int axis)
        {
            for (int k = 1; k < valid.Count; k++)
            {
                double before = valid[k - 1].Setpoint[axis], after = valid[k].Setpoint[axis];
                if (double.IsNaN(before) || double.IsNaN(after) || Math.Abs(after - before) < .5) continue;
                double direction = Math.Sign(after - before), start = valid[k - 1].Angle[axis];
                double threshold = Math.Max(.2, Math.Abs(after - before) * .1);
                for (int j = k; j < valid.Count; j++)
                    if (direction * (valid[j].Angle[axis] - start) >= threshold) return valid[j].T - valid[k].T;
                return double.NaN;
            }
            return double.NaN;
        }
    }
}

namespace WaterRocketGroundStation.SimulationV2
{
    /// <summary>
    /// PID of one axis. The derivative input is given by the caller (for the attitude it is minus
    /// the rate, so a setpoint step or perturbation gives no derivative kick). The output and the
    /// integral's share are both held within the limit.
    /// </summary>
    internal sealed class AxisPid
    {
        readonly double kp, ki, kd, limit;
        double integral, previous = double.NaN;

        internal AxisPid(double kp, double ki, double kd, double limit)
        {
            this.kp = kp; this.ki = ki; this.kd = kd; this.limit = limit;
        }

        internal double Update(double error, double derivative)
        {
            if (ki > 0)
                integral = Math.Max(-limit / ki, Math.Min(limit / ki, integral + error * RocketBody.Dt));
            double output = kp * error + ki * integral + kd * derivative;
            return Math.Max(-limit, Math.Min(limit, output));
        }

        /// <summary>Rate of change of an error since the last call; zero on the first.</summary>
        internal double Slope(double error)
        {
            double slope = double.IsNaN(previous) ? 0 : (error - previous) / RocketBody.Dt;
            previous = error;
            return slope;
        }
    }

    /// <summary>
    /// Rigid water rocket in the air: Z is the body's long axis and, level, points up. Roll turns
    /// about X, pitch about Y, yaw about Z. The nozzle (vanes for yaw) deflected by δ gives the
    /// torque thrust × lever × sin δ; the axes are integrated separately with simple Euler steps.
    /// Translation takes the thrust along the body axis, gravity and a light linear drag.
    /// </summary>
    internal sealed class RocketBody
    {
        internal const double Dt = 0.01, Mass = 1.2, Gravity = 9.81;
        internal const double TiltLimitDeg = 25, AccelerationLimit = 8;
        internal const double MinThrust = 0.3 * Mass * Gravity, MaxThrust = 2.5 * Mass * Gravity;
        internal static readonly double[] NozzleLimitDeg = { 15, 15, 10 };
        internal static readonly double[] SpeedLimit = { 5, 5, 3 };
        static readonly double[] Inertia = { 0.035, 0.035, 0.004 };
        static readonly double[] LeverArm = { 0.18, 0.18, 0.03 };
        const double AngularDamping = 0.01, Drag = 0.3;
        const double ServoTimeConstant = 0.04, ServoRateDegPerS = 400;

        internal readonly double[] Angle = new double[3], Rate = new double[3], Servo = new double[3], Torque = new double[3];
        internal readonly double[] Position = new double[3], Velocity = new double[3], Acceleration = new double[3];

        internal RocketBody(double[] initialAngles)
        {
            for (int i = 0; i < 3; i++) Angle[i] = initialAngles[i];
        }

        internal void Step(double[] command, double thrust, bool servoLag)
        {
            for (int i = 0; i < 3; i++)
            {
                if (servoLag)
                {
                    double speed = Math.Max(-ServoRateDegPerS, Math.Min(ServoRateDegPerS, (command[i] - Servo[i]) / ServoTimeConstant));
                    Servo[i] += speed * Dt;
                }
                else Servo[i] = command[i];
                double omega = Rate[i] * Math.PI / 180;
                Torque[i] = thrust * LeverArm[i] * Math.Sin(Servo[i] * Math.PI / 180);
                omega += (Torque[i] - AngularDamping * omega) / Inertia[i] * Dt;
                Rate[i] = omega * 180 / Math.PI;
                Angle[i] += Rate[i] * Dt;
            }
            double phi = Angle[0] * Math.PI / 180, theta = Angle[1] * Math.PI / 180, psi = Angle[2] * Math.PI / 180;
            // Body Z axis in the world for the rotation yaw·pitch·roll.
            double[] axis =
            {
                Math.Cos(psi) * Math.Sin(theta) * Math.Cos(phi) + Math.Sin(psi) * Math.Sin(phi),
                Math.Sin(psi) * Math.Sin(theta) * Math.Cos(phi) - Math.Cos(psi) * Math.Sin(phi),
                Math.Cos(theta) * Math.Cos(phi)
            };
            for (int i = 0; i < 3; i++)
            {
                Acceleration[i] = thrust / Mass * axis[i] - Drag * Velocity[i] - (i == 2 ? Gravity : 0);
                Velocity[i] += Acceleration[i] * Dt;
                Position[i] += Velocity[i] * Dt;
            }
        }

        /// <summary>
        /// The state as a Sample. Channels the simulation does not model (PWM, magnetometer, user
        /// data) are NaN, so they read as missing rather than as measured zeros.
        /// </summary>
        internal Sample Snapshot(double t, double[] setpoint, double[] command)
        {
            var s = new Sample { T = t, UpdatedMask = 0x4F };
            for (int i = 0; i < 3; i++)
            {
                s.Angle[i] = Angle[i]; s.Rate[i] = Rate[i]; s.Setpoint[i] = setpoint[i];
                s.Acceleration[i] = Acceleration[i]; s.Torque[i] = Torque[i];
                s.Position[i] = Position[i]; s.Velocity[i] = Velocity[i];
                s.Servo[i] = Servo[i]; s.Control[i] = command[i];
                s.Mag[i] = double.NaN;
            }
            for (int i = 0; i < s.Pwm.Length; i++) s.Pwm[i] = double.NaN;
            for (int i = 0; i < s.UserData.Length; i++) s.UserData[i] = double.NaN;
            return s;
        }
    }
}
