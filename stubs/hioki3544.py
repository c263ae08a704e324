"""Stand-in for the HIOKI RM3544 resistance meter: a simulated meter on a pseudo-terminal.

Usage: python3 stubs/hioki3544.py READING...   (a number in ohms, 'over' or 'open')
Prints the serial port's path on its first line, then answers until killed.
A range that is not a plain number gets no answer, as on the meter.
"""
import os
import pty
import re
import sys
import tty

SPECIAL = {"over": "+9.9999E+19", "open": "+9.9999E+29"}


def main():
    readings = [SPECIAL.get(r) or f"{float(r):+.5E}" for r in sys.argv[1:]]
    master, slave = pty.openpty()
    tty.setraw(slave)
    print(os.ttyname(slave), flush=True)
    rate, turn, buffer = "FAST", 0, b""
    while True:
        buffer += os.read(master, 1024)
        while b"\r\n" in buffer:
            line, buffer = buffer.split(b"\r\n", 1)
            command = line.decode().strip().upper()
            answer = None
            if command == "*IDN?":
                answer = "HIOKI,RM3544,SIMULATED,V1.00"
            elif command == ":SAMPLE:RATE?":
                answer = rate
            elif command.startswith(":SAMPLE:RATE "):
                rate = command.split()[1]
            elif re.fullmatch(r":MEAS:RES\?( [0-9.E+-]+)?", command) and readings:
                answer = readings[turn % len(readings)]
                turn += 1
            if answer is not None:
                os.write(master, answer.encode() + b"\r\n")


if __name__ == "__main__":
    main()
