#!/usr/bin/env python3
# -*- coding: utf-8 -*-
"""Adapter between the 虚拟仿真 page and a user's Python attitude simulation.

The page (MainFormV2.RunPythonSimulation) starts it as

    python_simulation_bridge.py --model SCRIPT.py --output RESULT.csv --duration SECONDS
        --initial R,P,Y --setpoint R,P,Y --gains Kp,Ki,Kd(roll),Kp,Ki,Kd(pitch),Kp,Ki,Kd(yaw)
        --deadband R,P,Y --perturbations "T:R,P,Y;T:R,P,Y"

and reads RESULT.csv back with LoadTable (time,roll,pitch,yaw required; the other columns are
optional). A non-zero exit code makes the page show stderr and fall back to the built-in program.

The user's module (see the page's 虚拟仿真计算说明) provides AttitudeSimulation, Vehicle,
FirmwareLimits, DHPS380Servo and quaternion_to_euler_deg. Before the simulation is built the
adapter writes into the module:
    INITIAL_ANGLE_ERROR_DEG   initial roll, pitch, yaw (deg)
    INITIAL_RATE_DPS          initial rates (deg/s), zero
    SIMULATION_TIME_STEP_S    the module's own step, at most 0.01 s
    attitude_setpoint_deg(time)   the page's target angles
    continuous_deadband(error, ...)   continuous dead band with the page's bands
then runs AttitudeSimulation(gains, Vehicle(), FirmwareLimits(), DHPS380Servo()).step() over the
duration, where gains = {"roll": (Kp, Ki, Kd), "pitch": (...), "yaw": (...)}.

Each step it reads time_s, quaternion (w, x, y, z; turned into angles by the module's
quaternion_to_euler_deg), omega_rad_s and servo_angle_deg. The torque is thrust_n ×
nozzle_lever_arm_m × sin(servo angle); position, velocity and acceleration follow the built-in
simulator's convention (1.2 kg, thrust along the body axis, gravity, drag 0.3 per second), not any
translation model of the script. A perturbation adds its angles to the attitude at the first step
at or after its time, as the built-in simulator does (yaw-pitch-roll order).
"""
import importlib.util
import math
import os
import sys

import numpy as np

MAX_STEP_S = 0.01
MASS_KG, GRAVITY, DRAG = 1.2, 9.81, 0.3
REQUIRED = ("AttitudeSimulation", "Vehicle", "FirmwareLimits", "DHPS380Servo", "quaternion_to_euler_deg")
COLUMNS = ["time", "roll", "pitch", "yaw", "target_roll", "target_pitch", "target_yaw",
           "rate_roll", "rate_pitch", "rate_yaw", "accel_x", "accel_y", "accel_z",
           "torque_roll", "torque_pitch", "torque_yaw", "vx", "vy", "vz",
           "position_x_m", "position_y_m", "position_z_m"]


def read_options(argv):
    """--name value pairs. Values may start with '-' (negative angles), which argparse refuses."""
    options = {}
    i = 0
    while i < len(argv):
        if argv[i].startswith("--") and i + 1 < len(argv):
            options[argv[i][2:]] = argv[i + 1]
            i += 2
        else:
            i += 1
    return options


def numbers(text, count):
    values = [float(x) for x in text.split(",") if x.strip()] if text else []
    return (values + [0.0] * count)[:count]


def perturbation_list(text):
    """"T:R,P,Y;T:R,P,Y" as [(T, [R, P, Y]), ...] in time order."""
    events = []
    for item in (text or "").split(";"):
        if ":" in item:
            t, angles = item.split(":", 1)
            events.append((float(t), numbers(angles, 3)))
    return sorted(events, key=lambda e: e[0])


def euler_to_quaternion(roll, pitch, yaw):
    """(w, x, y, z) of the yaw-pitch-roll rotation, angles in degrees."""
    cr, sr = math.cos(math.radians(roll) / 2), math.sin(math.radians(roll) / 2)
    cp, sp = math.cos(math.radians(pitch) / 2), math.sin(math.radians(pitch) / 2)
    cy, sy = math.cos(math.radians(yaw) / 2), math.sin(math.radians(yaw) / 2)
    return np.array([cr * cp * cy + sr * sp * sy,
                     sr * cp * cy - cr * sp * sy,
                     cr * sp * cy + sr * cp * sy,
                     cr * cp * sy - sr * sp * cy])


def load_module(path):
    folder = os.path.dirname(os.path.abspath(path))
    sys.path.insert(0, folder)
    name = os.path.splitext(os.path.basename(path))[0]
    spec = importlib.util.spec_from_file_location(name, path)
    module = importlib.util.module_from_spec(spec)
    sys.modules[name] = module
    spec.loader.exec_module(module)
    return module


def body_axis(roll, pitch, yaw):
    """The body Z axis in the world for the rotation yaw·pitch·roll (as Simulator.cs)."""
    phi, theta, psi = math.radians(roll), math.radians(pitch), math.radians(yaw)
    return np.array([math.cos(psi) * math.sin(theta) * math.cos(phi) + math.sin(psi) * math.sin(phi),
                     math.sin(psi) * math.sin(theta) * math.cos(phi) - math.cos(psi) * math.sin(phi),
                     math.cos(theta) * math.cos(phi)])


def simulate(module, duration, initial, setpoint, gains, deadband, events):
    target = np.array(setpoint, dtype=float)
    bands = np.array(deadband, dtype=float)

    def attitude_setpoint_deg(time):
        return target.copy()

    def continuous_deadband(error, *unused, **unused_named):
        # Errors inside the band count as zero, larger ones are reduced by the band.
        e = np.asarray(error, dtype=float)
        band = bands if e.shape == bands.shape else bands.max()
        result = np.where(np.abs(e) <= band, 0.0, e - np.sign(e) * band)
        return float(result) if result.ndim == 0 else result

    module.INITIAL_ANGLE_ERROR_DEG = np.array(initial, dtype=float)
    module.INITIAL_RATE_DPS = np.zeros(3)
    module.SIMULATION_TIME_STEP_S = min(float(getattr(module, "SIMULATION_TIME_STEP_S", MAX_STEP_S)), MAX_STEP_S)
    module.attitude_setpoint_deg = attitude_setpoint_deg
    module.continuous_deadband = continuous_deadband
    step = module.SIMULATION_TIME_STEP_S

    gain_map = {axis: tuple(gains[3 * i:3 * i + 3]) for i, axis in enumerate(("roll", "pitch", "yaw"))}
    sim = module.AttitudeSimulation(gain_map, module.Vehicle(), module.FirmwareLimits(), module.DHPS380Servo())

    rows = []
    position, velocity, acceleration = np.zeros(3), np.zeros(3), np.zeros(3)
    previous_time = None
    next_event = 0
    for _ in range(int(round(max(0.0, duration) / step)) + 1):
        t = float(sim.time_s)
        angles = np.array(module.quaternion_to_euler_deg(sim.quaternion), dtype=float)[:3]
        while next_event < len(events) and events[next_event][0] <= t + 1e-9:
            angles = angles + np.array(events[next_event][1])
            sim.quaternion = euler_to_quaternion(*angles)
            next_event += 1
        vehicle = sim.vehicle
        servo = np.broadcast_to(np.asarray(sim.servo_angle_deg, dtype=float), (3,))
        torque = float(vehicle.thrust_n) * np.asarray(vehicle.nozzle_lever_arm_m, dtype=float) * np.sin(np.radians(servo))
        torque = np.broadcast_to(torque, (3,))
        rates = np.degrees(np.asarray(sim.omega_rad_s, dtype=float))[:3]
        if previous_time is not None:
            # Translation over the step just taken, with the thrust along the body axis.
            dt = t - previous_time
            acceleration = float(vehicle.thrust_n) / MASS_KG * body_axis(*angles) - DRAG * velocity - np.array([0, 0, GRAVITY])
            velocity = velocity + acceleration * dt
            position = position + velocity * dt
        previous_time = t
        rows.append([t] + list(angles) + list(target) + list(rates) + list(acceleration) + list(torque)
                    + list(velocity) + list(position))
        if t >= duration - 1e-9:
            break
        sim.step()
    return rows


def main():
    options = read_options(sys.argv[1:])
    script = options.get("model", "")
    output = options.get("output", "")
    if not os.path.isfile(script):
        sys.stderr.write("找不到仿真脚本：%s\n" % script)
        return 1
    module = load_module(script)
    missing = [name for name in REQUIRED if not hasattr(module, name)]
    if missing:
        sys.stderr.write("仿真脚本缺少接口：%s（见“虚拟仿真计算说明”）\n" % ", ".join(missing))
        return 1
    rows = simulate(module,
                    float(options.get("duration", "10")),
                    numbers(options.get("initial", ""), 3),
                    numbers(options.get("setpoint", ""), 3),
                    numbers(options.get("gains", ""), 9),
                    numbers(options.get("deadband", ""), 3),
                    perturbation_list(options.get("perturbations", "")))
    with open(output, "w", encoding="utf-8", newline="") as f:
        f.write(",".join(COLUMNS) + "\n")
        for row in rows:
            f.write(",".join("%.10g" % v for v in row) + "\n")
    return 0


if __name__ == "__main__":
    sys.exit(main())
