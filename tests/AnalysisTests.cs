/*
 * Checks two readers against hand-built input. The first test writes two samples as a .wrw file in
 * the program's layout (version line, base64 user-channel names, column header, then rows in
 * TeeLine order), expects TeeReader.Read to give every field back unchanged, and expects
 * InvalidDataException once the version line is gone. The second feeds
 * StationRecordedObservations.Associate a PWM step and three axis traces of which only pitch
 * answers, 0.2 s late, then checks the axis, lag and R it reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using WaterRocketGroundStation;
using Xunit;

public class AnalysisTests
{
    // The column header the main window writes (MainFormV2.DataHeader).
    const string Header = "time,roll,pitch,yaw,target_roll,target_pitch,target_yaw,rate_roll,rate_pitch,rate_yaw,accel_x,accel_y,accel_z,torque_roll,torque_pitch,torque_yaw,position_x_m,position_y_m,position_z_m,altitude,vx,vy,vz,latitude,longitude,pwm_pe9_us,pwm_pe11_us,pwm_pd12_us,pwm_pd13_us,mag_x,mag_y,mag_z,user1,user2,user3,user4,user5,user6,user7,user8,user9,user10,user11,user12,sbus_active,sbus1,sbus2,sbus3,sbus4,sbus5,sbus6,sbus7,sbus8,sbus9,sbus10,frame_id,updated_mask";

    // One row in the order of MainFormV2.TeeLine.
    static string Row(Sample s)
    {
        // Position[2] goes in twice, as position_z_m and again as altitude, so the row lines up
        // with the header's 57 columns as long as the PWM, magnetometer, user and SBUS arrays hold
        // 4, 3, 12 and 10 values.
        var values = new List<double> { s.T, s.Angle[0], s.Angle[1], s.Angle[2], s.Setpoint[0], s.Setpoint[1], s.Setpoint[2], s.Rate[0], s.Rate[1], s.Rate[2], s.Acceleration[0], s.Acceleration[1], s.Acceleration[2], s.Torque[0], s.Torque[1], s.Torque[2], s.Position[0], s.Position[1], s.Position[2], s.Position[2], s.Velocity[0], s.Velocity[1], s.Velocity[2], s.Latitude, s.Longitude };
        values.AddRange(s.Pwm); values.AddRange(s.Mag); values.AddRange(s.UserData);
        values.Add(s.HasSbus ? 1 : 0); values.AddRange(s.Sbus.Select(x => (double)x)); values.Add(s.FrameId); values.Add(s.UpdatedMask);
        // The "R" format prints each double so that it parses back to the same value, which lets
        // the asserts compare exactly. The invariant culture keeps a comma decimal separator from
        // splitting a value into two columns.
        return string.Join(",", values.Select(x => x.ToString("R", CultureInfo.InvariantCulture)));
    }

    [Fact]
    public void WrwFileWrittenLikeTheProgramReadsBackColumnForColumn()
    {
        var written = new List<Sample>();
        for (int i = 0; i < 2; i++)
        {
            // The mask, SBUS flag, frame id and coordinates are all set away from zero, so a
            // column that is skipped or read into the wrong field shows up as a mismatch.
            var s = new Sample { T = 0.5 * i, FrameId = 241, UpdatedMask = 0x100007, HasSbus = true, Latitude = 30.25, Longitude = 120.5 };
            for (int a = 0; a < 3; a++)
            {
                s.Angle[a] = 1.5 + a + i; s.Setpoint[a] = -2 - a; s.Rate[a] = 10 * a; s.Acceleration[a] = 9.8 - a; s.Torque[a] = .1 * a;
                s.Position[a] = 3 + a; s.Velocity[a] = -1 - a; s.Mag[a] = 200 + a;
            }
            for (int p = 0; p < 4; p++) s.Pwm[p] = 1400 + 10 * p;
            for (int u = 0; u < 12; u++) s.UserData[u] = u * 0.25;
            for (int c = 0; c < 10; c++) s.Sbus[c] = 1000 + c;
            written.Add(s);
        }
        // A fresh GUID in the name keeps parallel or leftover runs from sharing the file.
        string path = Path.Combine(Path.GetTempPath(), "h-wave-" + Guid.NewGuid().ToString("N") + ".wrw");
        try
        {
            var lines = new List<string> { "# WATERPOCKET WRW 1", "# USER_NAMES=" + Convert.ToBase64String(Encoding.UTF8.GetBytes("推力")), Header };
            lines.AddRange(written.Select(Row));
            // The UTF-8 byte order mark is written as well, so the test also passes only if that
            // mark ahead of "#" does not hide the version line.
            File.WriteAllLines(path, lines, new UTF8Encoding(true));

            List<Sample> read = TeeReader.Read(path);

            Assert.Equal(2, read.Count);
            // The second row is compared because its time and angles depend on i, unlike the first
            // row's zeros and bases.
            Sample r = read[1], w = written[1];
            Assert.Equal(w.T, r.T);
            Assert.Equal(w.Angle, r.Angle);
            Assert.Equal(w.Setpoint, r.Setpoint);
            Assert.Equal(w.Rate, r.Rate);
            Assert.Equal(w.Acceleration, r.Acceleration);
            Assert.Equal(w.Torque, r.Torque);
            // position_z_m comes before the repeated altitude column.
            Assert.Equal(w.Position, r.Position);
            Assert.Equal(w.Velocity, r.Velocity);
            Assert.Equal(w.Pwm, r.Pwm);
            Assert.Equal(w.Mag, r.Mag);
            Assert.Equal(w.UserData, r.UserData);
            Assert.Equal(w.Sbus, r.Sbus);
            Assert.True(r.HasSbus && r.HasGps);
            Assert.Equal(30.25, r.Latitude);
            Assert.Equal(120.5, r.Longitude);
            Assert.Equal(241, r.FrameId);
            Assert.Equal(0x100007, r.UpdatedMask);

            // Without its version line a .wrw file is not one of the program's.
            File.WriteAllLines(path, lines.Skip(1));
            Assert.Throws<InvalidDataException>(() => TeeReader.Read(path));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void DelayedStepResponseGivesItsDelayAndAxis()
    {
        // A PWM step at 2 s; the pitch angle answers 0.2 s later with a first-order rise (time
        // constant 0.1 s), roll and yaw stay still.
        var input = new List<StationRecordedObservations.Point>();
        // There is one output list per axis, in the order roll, pitch, yaw.
        var output = Enumerable.Range(0, 3).Select(_ => new List<StationRecordedObservations.Point>()).ToArray();
        for (int i = 0; i <= 500; i++)
        {
            double t = i * 0.01;
            input.Add(new StationRecordedObservations.Point(t, t >= 2 ? 1700 : 1500));
            // For example, at t = 2.3 the response is 10·(1 − e⁻¹) ≈ 6.32, and at t = 2.5 it is ≈
            // 9.50. From 2.2 s on it settles toward 10.
            double response = t >= 2.2 ? 10 * (1 - Math.Exp(-(t - 2.2) / 0.1)) : 0;
            output[0].Add(new StationRecordedObservations.Point(t, 0));
            output[1].Add(new StationRecordedObservations.Point(t, response));
            output[2].Add(new StationRecordedObservations.Point(t, 0));
        }

        StationRecordedObservations.Association association = StationRecordedObservations.Associate(input, output);

        Assert.NotNull(association);
        // Index 1 is the second output list, the only one that moves.
        Assert.Equal(1, association.Axis);
        // The response must be moved 0.2 s earlier (a negative shift) to line up with the step;
        // the first-order rise adds a little, never more than its time constant.
        Assert.InRange(association.Lag, -0.3, -0.2);
        Assert.True(association.R > 0.95);
    }
}
