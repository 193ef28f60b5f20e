#!/usr/bin/env python3
"""Stand-in lab units for CalveRel: no 5050 unit or 130E trainer is on this machine.

Each unit is a pseudo-terminal in raw mode, linked in the working directory as COMn (a unit on
a COM port) or as usb/vid_0e64&pid_00MM (a 130E trainer of model MM behind its USB bridge). The
units keep their state, answer from it, and print one line for each change of it.

    python3 devices.py KIND:PORT:ADDRESS[:key=value,...] ...

  5050 keys: dc, monitor, selector (1 to 4), pc1, pc2, voltage (5, 12 or 24)
  130E keys: model, submodel, version, rPC.CHANNEL (the reading of channel CHANNEL of PC)
  both:      delay (milliseconds before each answer, a slow link)

Port 0 puts a 130E trainer on USB. "ready" is printed once every unit is linked.
"""
import os
import signal
import sys
import threading
import time
import tty

lock = threading.Lock()


def say(unit, text):
    with lock:
        print("%s %s@%d: %s" % (unit.link, unit.kind, unit.address, text), flush=True)


class Alpha:
    """A 5050 unit: frames [address, b0, b1], answered [address, b0, status]."""

    def __init__(self, opts):
        self.lines = set()
        self.nibbles = []
        self.main = ((0x20 if opts.get("dc", 1) == 0 else 0) | (0x10 if opts.get("monitor", 1) == 0 else 0)
                     | {1: 1, 2: 2, 3: 4, 4: 8}.get(opts.get("selector", 0), 0))
        self.external = ((0x08 if opts.get("pc1", 0) else 0) | (0x10 if opts.get("pc2", 0) else 0)
                         | {5: 1, 12: 2, 24: 4}.get(opts.get("voltage", 5), 0))

    def frame(self, data):
        if len(data) != 3 or data[0] != self.address:
            return None
        b0, b1 = data[1], data[2]
        if b0 == 0xF0:
            self.lines.add(b1)
        elif b0 == 0xE0:
            self.lines.discard(b1)
        elif b0 == 0xC0:
            self.lines.clear()
            say(self, "lines cleared")
        if b0 in (0xF0, 0xE0):
            if 24 <= b1 <= 27:
                if b1 == 27:
                    self.nibble(sum(1 << i for i in range(4) if 24 + i in self.lines))
            else:
                say(self, "line %d %s" % (b1, "set" if b0 == 0xF0 else "cleared"))
        status = self.main if 0x16 in self.lines else self.external if 0x17 in self.lines else 0
        return bytes([self.address, b0, status])

    def nibble(self, value):
        """SetProcess's stream: 1, 3, 7 start; 6 a one, 5 a zero, 7 between bits; 3, 2, 0 end."""
        self.nibbles.append(value)
        if self.nibbles[-3:] == [1, 3, 7]:
            self.nibbles = []
        elif self.nibbles[-3:] == [3, 2, 0]:
            bits = [n for n in self.nibbles[:-3] if n in (5, 6)]
            self.nibbles = []
            say(self, "process %d" % int("".join("1" if n == 6 else "0" for n in bits) or "0", 2))


class Trainer:
    """A 130E trainer: frames [address, count, b0, b1, b2], answered with 4 bytes."""

    def __init__(self, opts):
        self.readings = {k[1:]: v for k, v in opts.items() if k.startswith("r")}
        self.ident = [opts.get("model", 3), opts.get("submodel", 0), opts.get("version", 0)]
        self.neg = self.pos = self.switches = self.aux = self.speaker = self.cai = 0
        self.bncs = (0, 0)
        self.faults = set()

    def frame(self, data):
        if len(data) != 5 or data[0] not in (0, self.address):
            return None
        command, b1, b2 = chr(data[2]), data[3], data[4]
        answer = [0, 0, 0]
        if command == "A":
            self.address = b2
            say(self, "address %d" % b2)
        elif command == "I":
            answer = [self.neg, self.pos, self.switches]
        elif command == "C":
            self.cai = b1
            say(self, "cai %s" % ("on" if b1 else "off"))
        elif command == "V":
            self.neg, self.pos = b1, b2
            say(self, "voltages neg %d pos %d" % (b1, b2))
        elif command == "S":
            self.switches = b1
            say(self, "switches 0x%02x" % b1)
        elif command == "F":
            (self.faults.add if b1 else self.faults.discard)(b2 + 1)
            say(self, "faults %s" % ",".join(str(f) for f in sorted(self.faults)))
        elif command == "U":
            self.aux = b1
            say(self, "aux %d" % b1)
        elif command == "B":
            self.bncs = (b1, b2)
            say(self, "bncs input %d output %d" % self.bncs)
        elif command == "P":
            self.speaker = b1
            say(self, "speaker %d" % b1)
        elif command == "R":
            value = self.readings.get("%d.%d" % (b1, b2), 0)
            answer = [value >> 8, value & 0xFF, 0]
        elif command == "M":
            answer = self.ident
        return bytes([self.address] + answer)


def run(unit, master, usb):
    """Serial: the bytes that arrive together are one frame. USB: 17-byte reports
    [0, address, count, b0, b1, b2, 0...], always answered with a 17-byte report."""
    pending = b""
    while True:
        data = os.read(master, 256)
        frames = [data]
        if usb:
            pending += data
            frames = [pending[i + 1:i + 6] for i in range(0, len(pending) - 16, 17)]
            pending = pending[len(frames) * 17:]
        for frame in frames:
            answer = unit.frame(frame)
            time.sleep(unit.delay / 1000)
            if usb:
                os.write(master, bytes([0]) + (answer or bytes(4)) + bytes(12))
            elif answer:
                os.write(master, answer)


def start(spec):
    kind, port, address, *rest = spec.split(":")
    opts = {k: int(v) for k, v in (o.split("=") for o in rest[0].split(",") if o)} if rest else {}
    unit = {"5050": Alpha, "130E": Trainer}[kind](opts)
    unit.kind, unit.address, unit.delay = kind, int(address), opts.get("delay", 0)
    usb = int(port) == 0
    unit.link = "usb/vid_0e64&pid_%04x" % unit.ident[0] if usb else "COM" + port
    master, slave = os.openpty()
    tty.setraw(slave)
    os.makedirs(os.path.dirname(unit.link) or ".", exist_ok=True)
    if os.path.lexists(unit.link):
        os.remove(unit.link)
    os.symlink(os.ttyname(slave), unit.link)
    threading.Thread(target=run, args=(unit, master, usb), daemon=True).start()
    return unit.link, slave


if __name__ == "__main__":
    units = [start(spec) for spec in sys.argv[1:]]
    print("ready", flush=True)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    try:
        signal.pause()
    finally:
        for link, _ in units:
            os.remove(link)
