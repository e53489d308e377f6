using System;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// One telemetry sample. Three-axis arrays hold roll/pitch/yaw or X/Y/Z. UpdatedMask says which
    /// groups the frame that produced it carried: bit 0 angle, 1 rate, 2 acceleration, 3 torque,
    /// 5 SBUS, 6 position/velocity, 8–19 user data 0–11, 20 PWM, 21 magnetometer.
    /// </summary>
    public class Sample
    {
        public double T;
        public DateTime ReceivedUtc;
        public int FrameId;
        public int UpdatedMask;
        public double Latitude, Longitude;
        public bool HasGps, HasDifferentialGps, HasSbus;
        public double[] Angle = new double[3];
        public double[] Rate = new double[3];
        public double[] Acceleration = new double[3];
        public double[] Torque = new double[3];
        public double[] Position = new double[3];
        public double[] Velocity = new double[3];
        public double[] Setpoint = new double[3];
        public double[] Servo = new double[3];
        public double[] Control = new double[3];
        public double[] Pwm = new double[4];
        public double[] Mag = new double[3];
        public double[] UserData = new double[12];
        public int[] Sbus = new int[10];
    }
}
