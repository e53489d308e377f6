using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WaterRocketGroundStation;
using Xunit;

public class AnoParserTests : IDisposable
{
    readonly AnoParser parser = new AnoParser();
    readonly List<Sample> samples = new List<Sample>();

    /// <summary>
    /// ProtocolProfile holds static settings shared by every test. xUnit builds a new instance per
    /// test, and resetting in both the constructor and Dispose keeps one test's custom profile or
    /// PWM mode out of the next.
    /// </summary>
    public AnoParserTests() { ProtocolProfile.Custom = null; ProtocolProfile.IncludePwmMag = false; parser.SampleReady += samples.Add; }
    public void Dispose() { ProtocolProfile.Custom = null; ProtocolProfile.IncludePwmMag = false; }

    static byte[] Aa(byte id, params byte[] payload)
    {
        // Two 0xAA sync bytes, id, a one-byte length and the payload, then one byte holding the
        // sum of everything before it, wrapped to 8 bits.
        var f = new List<byte> { 0xAA, 0xAA, id, (byte)payload.Length }; f.AddRange(payload);
        f.Add((byte)f.Sum(x => x)); return f.ToArray();
    }

    static byte[] Ab(byte id, params byte[] payload)
    {
        // The length here is 16 bits, low byte first.
        var f = new List<byte> { 0xAB, 0xFF, 0x00, id, (byte)payload.Length, (byte)(payload.Length >> 8) }; f.AddRange(payload);
        // Two checksums: the running sum of the bytes and the sum of those running sums, both
        // wrapped to 8 bits.
        byte sum = 0, add = 0; foreach (byte b in f) { sum += b; add += sum; }
        f.Add(sum); f.Add(add); return f.ToArray();
    }

    [Fact]
    public void BigEndianAttitudeFrameGivesAnglesAndAltitude()
    {
        // roll 12.34°, pitch -2°, yaw 0, altitude 250 cm
        parser.Feed(Aa(0x01, 0x04, 0xD2, 0xFF, 0x38, 0, 0, 0, 0, 0, 0xFA, 0, 0));
        Sample s = samples.Single();
        Assert.Equal(12.34, s.Angle[0], 6); Assert.Equal(-2.0, s.Angle[1], 6); Assert.Equal(2.5, s.Position[2], 6);
        Assert.Equal(1 | 64, s.UpdatedMask); Assert.Equal(1, parser.ValidFrames); Assert.Equal(0, parser.BadFrames);
    }

    [Fact]
    public void LittleEndianFrameSplitAcrossReadsIsDecodedOnce()
    {
        byte[] frame = Ab(0x03, 0x10, 0x27, 0x0C, 0xFE, 0, 0); // roll 100°, pitch -5°
        // Five bytes stop inside the two-byte length, so the parser has to keep a partial header
        // until the rest arrives.
        parser.Feed(frame.Take(5).ToArray());
        Assert.Empty(samples);
        parser.Feed(frame.Skip(5).ToArray());
        Assert.Equal(100.0, samples.Single().Angle[0], 6); Assert.Equal(-5.0, samples[0].Angle[1], 6);
        Assert.Equal(0x03, samples[0].FrameId);
    }

    [Fact]
    public void BadChecksumIsCountedAndTheNextFrameStillDecodes()
    {
        byte[] good = Aa(0xF1, 0, 0, 0x30, 0x39); // user data 0 = 12345 / 1000
        // Flipping one bit of a payload byte breaks the checksum but leaves the header intact.
        byte[] bad = (byte[])good.Clone(); bad[5] ^= 1;
        // Both frames arrive in one read, so the parser must find the good frame after the bad one
        // within the same buffer.
        parser.Feed(bad.Concat(good).ToArray());
        Assert.True(parser.BadFrames > 0);
        Assert.Equal(12.345, samples.Single().UserData[0], 6);
        Assert.Equal(1 << 8, samples[0].UpdatedMask);
    }

    [Fact]
    public void PwmFramesCountOnlyInParseMode2()
    {
        byte[] pwm = Aa(0xF0, 0x05, 0xDC, 0x06, 0x40, 0x04, 0xB0, 0x07, 0xD0);
        parser.Feed(pwm);
        // Without IncludePwmMag the frame still yields a sample, but bit 20 stays clear.
        Assert.Equal(0, samples.Single().UpdatedMask & (1 << 20));
        ProtocolProfile.IncludePwmMag = true;
        parser.Feed(pwm);
        Assert.Equal(new double[] { 1500, 1600, 1200, 2000 }, samples[1].Pwm);
    }

    [Fact]
    public void CustomTemplateDecodesItsFrameLayout()
    {
        ProtocolProfile.Custom = CustomTelemetryProfile.Parse(CustomTelemetryProfile.Template());
        parser.Feed(Aa(0x01, 0, 100, 0, 200, 0, 0, 0, 0, 0, 250, 0, 0));
        Sample s = samples.Single();
        Assert.Equal(1.0, s.Angle[0], 9); Assert.Equal(2.0, s.Angle[1], 9); Assert.Equal(2.5, s.Position[2], 9);
        Assert.Equal(1 | 64, s.UpdatedMask);
    }

    [Fact]
    public void BrokenTemplatesAreRefused()
    {
        string template = CustomTelemetryProfile.Template();
        // Each entry breaks one rule: malformed JSON, an offset past the payload, an unknown type,
        // a second field aimed at Angle.0, or a zero payload length. Replace leaves the text
        // unchanged when its literal is absent, so these literals must match the template exactly,
        // or the unchanged template parses and the test fails.
        foreach (string broken in new[] { "{", template.Replace("\"Offset\":0", "\"Offset\":4000"), template.Replace("\"Type\":\"i16\"", "\"Type\":\"script\""), template.Replace("\"Target\":\"Angle.1\"", "\"Target\":\"Angle.0\""), template.Replace("\"PayloadLength\":12", "\"PayloadLength\":0") })
            Assert.Throws<InvalidDataException>(() => CustomTelemetryProfile.Parse(broken));
    }
}
