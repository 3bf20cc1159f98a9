#!/usr/bin/env python3
"""Stand-in for the temperature controller that TemperatureController talks to over a serial port
(a device not at hand). It speaks on stdin/stdout; put it on a pty with socat:

    socat PTY,link=/tmp/tc,raw,echo=0 EXEC:"python3 stubs/TemperatureController/temperature_controller.py"

Commands end in CR: *G110 -> temperature, *R400 -> setpoint, *W400 <v> sets the setpoint,
*WF23 6|1 starts/stops control, *RF23 -> 6 (running) or 1. Replies end in CR; writes get none.
The temperature moves toward the setpoint while control runs, toward the room otherwise.
"""
import math
import os
import time

ROOM = 22.0
TAU_S = 30.0

temperature, setpoint, status = ROOM, 37.0, 1
last = time.monotonic()


def settle():
    global temperature, last
    now = time.monotonic()
    target = setpoint if status == 6 else ROOM
    temperature += (target - temperature) * (1 - math.exp(-(now - last) / TAU_S))
    last = now


def answer(line):
    global setpoint, status
    settle()
    command, _, value = line.partition(" ")
    if command == "*G110":
        return f"{temperature:.1f}"
    if command == "*R400":
        return f"{setpoint:.1f}"
    if command == "*RF23":
        return str(status)
    if command == "*W400":
        try:
            setpoint = float(value)
        except ValueError:
            pass  # a value it can't read, such as "30,5", leaves the setpoint as it was
    elif command == "*WF23":
        status = int(value)
    return None


buffer = b""
while True:
    data = os.read(0, 256)
    if not data:
        break
    buffer += data
    while b"\r" in buffer:
        line, buffer = buffer.split(b"\r", 1)
        reply = answer(line.decode().strip())
        if reply is not None:
            os.write(1, (reply + "\r").encode())
