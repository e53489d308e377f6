#!/usr/bin/env python3
"""Stand-in for the flight board, which these machines lack: a small simulated board on one end
of a serial line (a socat pseudo-terminal pair; start-board.sh sets it up).

It speaks the ground station's own protocol (src/Resources/Protocol.md, as AnoParser and
ProcessCommunicationLine read it; the board side follows src/Resources/BoardExample.c):

- Telemetry: each tick the frames are computed from a simple moving state (a rocket rocking on
  its stand, turning slowly and drifting round a circle), not replayed: 0xAA 0x01 attitude and
  altitude, 0xAA 0x02 acceleration, rates and magnetometer, 0xAB 0x21 torque, 0xAB 0x07
  velocity, 0xAA 0xF0 PWM, 0xAA 0x03 remote-control channels, 0xAA 0xF1 to 0xF3 user data and,
  last in each tick, the position: 0xAA 0x33 relative, or with --gps 0xAB 0x30 GPS fixes.
- Text commands, one line each: GET (WRGS:HELLO, one PARAM line per parameter, PARAMS END),
  SET name=value (stored, echoed as PARAM), ZEROCAL (WRGS:CALIB_STARTED, WRGS:CALIB_STEP:...,
  WRGS:CALIB_DONE two seconds later), YAWZERO (the current heading becomes 0, then
  WRGS:YAWZERO_DONE), anything else ERR UNSUPPORTED.

Like a real board's UART it never waits for a listener: what the line cannot take is dropped.
"""
import argparse
import math
import os
import select
import struct
import sys
import time

# The board's parameter table: the names and kinds of the station's parameter table.
PARAMETERS = [
    ("Kp_att_pitch", False, 120.0), ("Kp_att_roll", False, 10.0),
    ("Kd_att_pitch", False, 0.0), ("Kd_att_roll", False, 0.0),
    ("ATTITUDE_DEADBAND_PITCH_DEG", False, 2.0), ("ATTITUDE_DEADBAND_ROLL_DEG", False, 0.5),
    ("YAW_SERVO_ANGLE_LIMIT_DEG", False, 10.0),
    ("PWM_AMPLITUDE_PE9_US", True, 161), ("PWM_AMPLITUDE_PE11_US", True, 161),
    ("PWM_AMPLITUDE_PD12_US", True, 222), ("PWM_AMPLITUDE_PD13_US", True, 222),
    ("PWM_CENTER_PE9_US", True, 1730), ("PWM_CENTER_PE11_US", True, 1530),
    ("PWM_CENTER_PD12_US", True, 1568), ("PWM_CENTER_PD13_US", True, 1370),
]
HELLO = "WRGS:HELLO PROTO=1 BOARD=SIM CAPS=PARAM,ZEROCAL,YAWZERO SERIAL=SIM-0001"
G = 9.81


def aa_frame(frame_id, payload):
    """0xAA frame: AA AA ID LEN payload SUM, big-endian payload, SUM the low byte of the byte sum."""
    frame = bytes([0xAA, 0xAA, frame_id, len(payload)]) + payload
    return frame + bytes([sum(frame) & 0xFF])


def ab_frame(frame_id, payload):
    """0xAB frame: AB SRC DST ID LEN(2, little) payload SC AC, little-endian payload."""
    frame = bytes([0xAB, 0xFF, 0xFE, frame_id]) + struct.pack("<H", len(payload)) + payload
    sc = ac = 0
    for b in frame:
        sc = (sc + b) & 0xFF
        ac = (ac + sc) & 0xFF
    return frame + bytes([sc, ac])


def i16(value):
    return max(-32768, min(32767, int(round(value))))


def wrap180(angle):
    return (angle + 180.0) % 360.0 - 180.0


class Board:
    def __init__(self, amplitude, initial, gps=False):
        self.amplitude = amplitude
        self.gps = gps
        self.params = {name: (integer, value) for name, integer, value in PARAMETERS}
        for name, text in initial.items():
            self.store(name, text)
        self.start = time.monotonic()
        self.yaw_offset = 0.0
        self.tick = 0
        self.calibration_done_at = None
        self.yawzero_pending = False

    def store(self, name, text):
        """SET: the value is stored when the name is known and the value fits its kind."""
        if name not in self.params:
            return "ERR UNKNOWN_PARAM"
        integer = self.params[name][0]
        try:
            value = float(text)
        except ValueError:
            return "ERR BAD_VALUE"
        if not math.isfinite(value) or (integer and value != int(value)):
            return "ERR BAD_VALUE"
        self.params[name] = (integer, int(value) if integer else value)
        return self.param_line(name)

    def param_line(self, name):
        integer, value = self.params[name]
        return "PARAM %s=%d" % (name, value) if integer else "PARAM %s=%.3f" % (name, value)

    def value(self, name):
        return float(self.params[name][1])

    def state(self, t):
        """The moving state at t seconds: angles in degrees, rates in degrees per second."""
        a = self.amplitude
        w_roll, w_pitch, yaw_rate = 2 * math.pi / 8, 2 * math.pi / 5, 15.0
        roll = a * math.sin(w_roll * t)
        pitch = 0.5 * a * math.sin(w_pitch * t + 1.0)
        yaw = wrap180(yaw_rate * t - self.yaw_offset)
        rates = (a * w_roll * math.cos(w_roll * t), 0.5 * a * w_pitch * math.cos(w_pitch * t + 1.0), yaw_rate)
        return roll, pitch, yaw, rates

    def telemetry(self):
        t = time.monotonic() - self.start
        self.tick += 1
        roll, pitch, yaw, rates = self.state(t)
        altitude = 2.0 + 1.5 * math.sin(2 * math.pi * t / 20)
        climb = 1.5 * 2 * math.pi / 20 * math.cos(2 * math.pi * t / 20)
        w = 2 * math.pi / 40
        x, y = 10.0 * math.cos(w * t), 10.0 * math.sin(w * t)
        vx, vy = -10.0 * w * math.sin(w * t), 10.0 * w * math.cos(w * t)
        r, p, h = math.radians(roll), math.radians(pitch), math.radians(yaw)
        accel = (-G * math.sin(p), G * math.sin(r) * math.cos(p), G * math.cos(r) * math.cos(p))
        mag = (250 * math.cos(h), -250 * math.sin(h), 400)
        out = []
        out.append(aa_frame(0x01, struct.pack(">hhhih", i16(roll * 100), i16(pitch * 100), i16(yaw * 100),
                                              int(round(altitude * 100)), 0)))
        out.append(aa_frame(0x02, struct.pack(">9h", *([i16(v / G * 16384) for v in accel] +
                                                     [i16(v * 131) for v in rates] + [i16(v) for v in mag]))))
        torque = (-(self.value("Kp_att_roll") * roll + self.value("Kd_att_roll") * rates[0]),
                  -(self.value("Kp_att_pitch") * pitch + self.value("Kd_att_pitch") * rates[1]),
                  -2.0 * rates[2])
        out.append(ab_frame(0x21, struct.pack("<hhhh", i16(torque[0]), i16(torque[1]), 0, i16(torque[2]))))
        out.append(ab_frame(0x07, struct.pack("<hhh", i16(vx * 100), i16(vy * 100), i16(climb * 100))))
        pwm = []
        for pin, command in (("PE9", roll), ("PE11", pitch), ("PD12", -roll), ("PD13", -pitch)):
            swing = max(-1.0, min(1.0, command / 30.0))
            pwm.append(int(round(self.value("PWM_CENTER_%s_US" % pin) + self.value("PWM_AMPLITUDE_%s_US" % pin) * swing)))
        out.append(aa_frame(0xF0, struct.pack(">4H", *[max(0, min(65535, v)) for v in pwm])))
        if self.tick % 5 == 0:
            channels = [1000, 1500, 1500 + int(100 * math.sin(t)), 1500 + int(80 * math.cos(t)), 1500, 1000, 1000, 1500, 1500, 1500]
            out.append(aa_frame(0x03, struct.pack(">10h", *channels)))
        battery = max(10.5, 12.4 - 0.001 * t)
        pressure = 300.0 + 50.0 * math.sin(2 * math.pi * t / 30)
        temperature = 25.0 + 2.0 * math.sin(2 * math.pi * t / 60)
        for channel, value in ((1, battery), (2, pressure), (3, temperature)):
            out.append(aa_frame(0xF0 + channel, struct.pack(">i", int(round(value * 1000)))))
        # The station marks a position only on the sample of the frame that carried it and draws
        # the path from the newest sample of each screen update, so the position frame comes last.
        if self.gps:
            latitude = 39.9042 + y / 111320.0
            longitude = 116.4074 + x / (111320.0 * math.cos(math.radians(39.9042)))
            out.append(ab_frame(0x30, struct.pack("<hiiihhhh", 0, int(round(longitude * 1e7)), int(round(latitude * 1e7)),
                                                  int(round(altitude * 100)), i16(vx * 100), i16(vy * 100), i16(climb * 100), 0)))
        else:
            out.append(aa_frame(0x33, struct.pack(">hhh", i16(x * 100), i16(y * 100), i16(altitude * 100))))
        return b"".join(out)

    def command(self, line):
        """The reply lines to one command line."""
        if line == "GET":
            return [HELLO] + [self.param_line(name) for name, _, _ in PARAMETERS] + ["PARAMS END"]
        if line.startswith("SET "):
            name, sep, text = line[4:].partition("=")
            return [self.store(name, text) if sep else "ERR UNSUPPORTED"]
        if line == "ZEROCAL":
            self.calibration_done_at = time.monotonic() + 2.0
            return ["WRGS:CALIB_STARTED", "WRGS:CALIB_STEP:KEEP_LEVEL_AND_STILL"]
        if line == "YAWZERO":
            self.yawzero_pending = True
            return []
        return ["ERR UNSUPPORTED"]

    def due_lines(self):
        """Replies that follow a command after the board's own work: calibration end, yaw zero."""
        lines = []
        if self.calibration_done_at is not None and time.monotonic() >= self.calibration_done_at:
            self.calibration_done_at = None
            lines.append("WRGS:CALIB_DONE")
        if self.yawzero_pending:
            self.yawzero_pending = False
            self.yaw_offset += self.state(time.monotonic() - self.start)[2]
            lines.append("WRGS:YAWZERO_DONE")
        return lines


def send(fd, data):
    """Writes what the line takes now; the rest is lost, as on a UART nobody listens to."""
    try:
        os.write(fd, data)
    except (BlockingIOError, InterruptedError):
        pass


def main():
    parser = argparse.ArgumentParser(description="Simulated flight board for the ground station.")
    parser.add_argument("device", help="the board's end of the serial line, e.g. a socat pty")
    parser.add_argument("--rate", type=float, default=50.0, help="telemetry ticks per second (default 50)")
    parser.add_argument("--amplitude", type=float, default=20.0, help="roll amplitude in degrees; pitch swings half of it (default 20)")
    parser.add_argument("--param", action="append", default=[], metavar="NAME=VALUE", help="start with this parameter value")
    parser.add_argument("--gps", action="store_true", help="send GPS fixes (0xAB 0x30) instead of the relative position (0xAA 0x33)")
    args = parser.parse_args()
    initial = dict(item.split("=", 1) for item in args.param)
    board = Board(args.amplitude, initial, args.gps)
    fd = os.open(args.device, os.O_RDWR | os.O_NOCTTY | os.O_NONBLOCK)
    send(fd, (HELLO + "\r\n").encode("ascii"))
    pending = bytearray()
    period = 1.0 / args.rate
    next_tick = time.monotonic()
    while True:
        timeout = max(0.0, next_tick - time.monotonic())
        readable, _, _ = select.select([fd], [], [], timeout)
        if readable:
            try:
                pending += os.read(fd, 4096)
            except (BlockingIOError, InterruptedError):
                pass
            except OSError:
                # The other end of the line is not there: wait for it as a board would.
                time.sleep(period)
        replies = []
        while True:
            ends = [i for i in (pending.find(b"\r"), pending.find(b"\n")) if i >= 0]
            if not ends:
                break
            line = pending[:min(ends)].decode("ascii", "replace").strip(" ")
            del pending[:min(ends) + 1]
            if line:
                replies += board.command(line)
        if len(pending) > 4096:
            del pending[:]
            replies.append("ERR UNSUPPORTED")
        if time.monotonic() >= next_tick:
            next_tick += period
            if next_tick < time.monotonic():
                next_tick = time.monotonic() + period
            send(fd, board.telemetry())
            replies += board.due_lines()
        for line in replies:
            # One line goes out as one write, never with a frame inside it.
            send(fd, (line + "\r\n").encode("ascii"))


if __name__ == "__main__":
    try:
        main()
    except KeyboardInterrupt:
        sys.exit(0)
