#!/usr/bin/python3
"""Stand-ins for the bench devices: the robot, its docking station, the ATE test jig and the
multimeter, each on a pty that the library opens as a serial port, and the robot's Bluetooth
adapter (a TCP port that links a device name to the robot stand-in).

    devices.py robot --family RX_robot --serial MB123 [--link /dev/ttyUSB5] [--ble-name NAME --ble-port 9150]
    devices.py station [--link PATH]      devices.py ate [--link PATH]
    devices.py multimeter [--link PATH] [--show "1.234 A"]

Each prints "READY <pty>" once it serves, then "RX ..." for every frame it receives. Lines on
standard input change its state (see the handlers below); "quit" ends it.
"""
import argparse, os, select, signal, socket, struct, sys, termios, threading, time, tty

START, DEVICE_TYPE = 170, 40
ACK, MISC = 0x04, 0x16
FAMILIES = ["None", "RS_robot", "RC_robot", "RX_robot", "RK_robot", "RT_robot"]


def frame(message_id, ind1=0, ind2=0, payload=b""):
    body = bytes([START, 7 + len(payload), DEVICE_TYPE, message_id, ind1 & 0xFF, ind2 & 0xFF]) + payload
    return body + bytes([sum(body) & 0xFF])


def int32s(values):
    return struct.pack("<%di" % len(values), *values)


def out(*words):
    print(*words, flush=True)


class Device:
    """A pty (and any other links); frames cut from what arrives go to handle()."""

    def __init__(self, link):
        if link and os.path.lexists(link) and not os.path.islink(link):
            sys.exit("devices.py: %s is there and is not a link; it is left as it is" % link)
        self.master, self.slave = os.openpty()
        tty.setraw(self.slave)
        os.set_blocking(self.master, False)
        self.links, self.lock, self.link = [self.write_pty], threading.Lock(), link
        if link:
            if os.path.lexists(link):
                os.remove(link)
            os.symlink(os.ttyname(self.slave), link)
        threading.Thread(target=self.read_pty, daemon=True).start()

    def write_pty(self, data):
        try:
            os.write(self.master, data)
        except BlockingIOError:
            pass  # nobody reads the port: the bytes are dropped, as on a wire

    def send(self, data):
        with self.lock:
            for write in list(self.links):
                try:
                    write(data)
                except OSError:
                    pass    # a link that went away

    def read_pty(self):
        self.read_stream(lambda: select.select([self.master], [], [])[0] and os.read(self.master, 1024))

    def read_stream(self, read):
        buffer = bytearray()
        while True:
            data = read()
            if not data:
                return
            buffer += data
            while buffer:
                if buffer[0] != START:
                    del buffer[0]
                    continue
                if len(buffer) < 2 or len(buffer) < buffer[1]:
                    break
                packet, buffer = bytes(buffer[:buffer[1]]), buffer[buffer[1]:]
                if len(packet) >= 7 and sum(packet[:-1]) & 0xFF == packet[-1]:
                    # a request carries a parameter id and value before its parameters; a raw API
                    # message too short for them is all parameters
                    message_id, parameter_id, value, parameters = packet[3], 0, 0, packet[6:-1]
                    if len(packet) >= 13:
                        parameter_id, value = struct.unpack_from("<HI", packet, 6)
                        parameters = packet[12:-1]
                    out("RX", message_id, parameter_id, value, parameters.hex())
                    self.handle(message_id, parameter_id, value, parameters)

    def command(self, words):
        out("unknown command", *words)

    def close(self):
        if self.link and os.path.islink(self.link):
            os.remove(self.link)


class Robot(Device):
    def __init__(self, args):
        super().__init__(args.link)
        self.family = FAMILIES.index(args.family)
        self.default_eeprom = {40: 1, 41: 0x0F}
        self.default_strings = {0: args.robot_serial, 1: args.serial, 2: "1.0.0", 3: args.ble_name or ""}
        self.eeprom, self.strings = dict(self.default_eeprom), dict(self.default_strings)
        self.telemetry, self.configuration, self.a2d = [120, 3300, 25, 0], [self.family, 2, 1], [512, 1023, 0]
        self.notifications, self.failing_bits, self.silent_bits, self.asking_bits = [], {}, set(), {}
        self.periodic, self.user_response, self.answer_index = True, None, None
        self.user_answered = threading.Event()
        if args.ble_name:
            threading.Thread(target=self.serve_ble, args=(args.ble_name, args.ble_port), daemon=True).start()
        threading.Thread(target=self.send_periodic, daemon=True).start()

    def send_periodic(self):
        while True:
            if self.periodic:
                self.send(frame(0x01, self.family))
            time.sleep(0.2)

    def serve_ble(self, name, port):
        """The Bluetooth adapter: "CONNECT <name>" links a client to this robot, "LIST" names it."""
        server = socket.create_server(("127.0.0.1", port))
        while True:
            client, _ = server.accept()
            request = client.makefile("rb").readline().decode().split()
            if request == ["LIST"]:
                client.sendall(name.encode() + b"\n")
                client.close()
                continue
            if request[:1] != ["CONNECT"] or request[1:] != [name]:
                client.sendall(b"NO DEVICE\n")
                client.close()
                continue
            client.sendall(b"OK\n")
            with self.lock:
                self.links.append(client.sendall)
            threading.Thread(target=self.read_ble, args=(client,), daemon=True).start()

    def read_ble(self, client):
        self.read_stream(lambda: client.recv(1024))
        with self.lock:
            self.links.remove(client.sendall)

    def values(self, message_id, first, values):
        self.send(frame(message_id, len(values), first, int32s(values)))

    def handle(self, message_id, parameter_id, value, parameters):
        ack = frame(ACK, message_id)
        if message_id in (0x02, 0x05):  # eeprom get: the values, or the default values
            count = max(value, 1)
            parameter_id = parameter_id if self.answer_index is None else self.answer_index
            eeprom = self.eeprom if message_id == 0x02 else self.default_eeprom
            self.values(message_id, parameter_id, [eeprom.get(i, 0) for i in range(parameter_id, parameter_id + count)])
        elif message_id == 0x03:    # eeprom set
            self.eeprom[parameter_id] = struct.unpack("<i", struct.pack("<I", value))[0]
            self.send(ack)
        elif message_id == 0x06:    # eeprom string get
            self.send(frame(0x06, parameter_id, 0, self.strings.get(parameter_id, "").encode()))
        elif message_id == 0x07:    # eeprom string set
            self.strings[parameter_id] = parameters.decode()
            self.send(ack)
        elif message_id in (0x08, 0x09, 0x0A):
            self.values(message_id, 0, {0x08: self.telemetry, 0x09: self.configuration, 0x0A: self.a2d}[message_id])
        elif message_id == 0x0B:    # factory default: 0 parameters, 1 strings, 2 all
            if parameter_id in (0, 2):
                self.eeprom = dict(self.default_eeprom)
            if parameter_id in (1, 2):
                self.strings = dict(self.default_strings)
            self.send(ack)
        elif message_id == 0x0C:    # start BIT
            self.send(ack)
            threading.Thread(target=self.run_bit, args=(parameter_id,), daemon=True).start()
        elif message_id == 0x0F:    # the user's answer to a BIT's question
            self.user_response = parameter_id
            self.user_answered.set()
        elif message_id in (0x11, 0x12):    # fake button press, automatic operation
            self.send(ack)
        elif message_id == MISC:
            if parameter_id == 0x01:
                self.periodic = bool(parameters[:1] == b"\x01")
            if parameter_id == 0x09:
                self.notifications = []
            if parameter_id == 0x0A:
                self.send(frame(MISC, 0, 0, struct.pack("<H", parameter_id) + int32s(self.notifications)))
            else:
                self.send(ack)

    def run_bit(self, bit_id):
        time.sleep(0.05)
        if bit_id in self.silent_bits:
            return
        passed, errors = bit_id not in self.failing_bits, self.failing_bits.get(bit_id, [])
        if bit_id in self.asking_bits:
            self.user_answered.clear()
            self.send(frame(0x0E, bit_id, 0, self.asking_bits[bit_id].encode()))
            if not self.user_answered.wait(30):
                return
            passed = self.user_response == 1   # DialogsUserButton.Yes
            errors = [] if passed else [self.user_response]
        self.send(frame(0x0D, bit_id, int(passed), bytes(errors)))

    def command(self, words):
        name, rest = words[0], words[1:]
        if name == "fail":          # fail <bit> <error bit>...
            self.failing_bits[int(rest[0])] = [int(e) for e in rest[1:]]
        elif name == "silent":      # silent <bit>: the BIT never reports
            self.silent_bits.add(int(rest[0]))
        elif name == "ask":         # ask <bit> <question>
            self.asking_bits[int(rest[0])] = " ".join(rest[1:])
        elif name == "notify":      # notify <notification>
            self.notifications.append(int(rest[0]))
        elif name == "answer":      # answer <index>: eeprom gets are answered for that index
            self.answer_index = int(rest[0])
        elif name == "telemetry":   # telemetry <value>...
            self.telemetry = [int(v) for v in rest]
        elif name == "procedure":   # procedure <id> <passed 0/1> <result>...
            self.send(frame(0x10, int(rest[0]), int(rest[1]), int32s([int(v) for v in rest[2:]])))
        else:
            super().command(words)


class Station(Device):
    """The docking station: keeps its signal type and wire parameters."""

    def __init__(self, args):
        super().__init__(args.link)
        self.signal_type, self.parameters = 0, dict(release=0x0203, test=4, mode=1, wire=1, amplitude=80,
                                                    garden=350, current=1200, peak=1500, frequency=8)

    def handle(self, message_id, parameter_id, value, parameters):
        if message_id != MISC:
            return
        if parameter_id == 0x45 and parameters:     # set_signal_type
            self.signal_type = parameters[0]
            self.send(frame(ACK, MISC))
        elif parameter_id == 0x46:                  # get_parameters
            p = self.parameters
            payload = struct.pack("<HH5BHHHH", parameter_id, p["release"], p["test"], self.signal_type, p["mode"], p["wire"],
                                  p["amplitude"], p["garden"], p["current"], p["peak"], p["frequency"])
            self.send(frame(MISC, 0, 0, payload))

    def command(self, words):
        if words[0] in self.parameters:            # <parameter> <value>
            self.parameters[words[0]] = int(words[1])
        else:
            super().command(words)


class Ate(Device):
    """The test jig: acknowledges miscellaneous messages and answers any other with its values."""

    def __init__(self, args):
        super().__init__(args.link)
        self.readings = [5000, 12000, 330]

    def handle(self, message_id, parameter_id, value, parameters):
        if message_id == MISC:
            self.send(frame(ACK, MISC))
        else:
            self.send(frame(message_id, len(self.readings), 0, int32s(self.readings)))

    def command(self, words):
        if words[0] == "readings":                  # readings <value>...
            self.readings = [int(v) for v in words[1:]]
        else:
            super().command(words)


DIGITS = {" ": 0x00, "L": 0x68, "0": 0x7D, "1": 0x05, "2": 0x5B, "3": 0x1F, "4": 0x27, "5": 0x3E, "6": 0x7E, "7": 0x15, "8": 0x7F, "9": 0x3F}
UNITS = {"Hz": 0x02, "V": 0x04, "A": 0x08, "H": 0x10, "Ohms": 0x40, "F": 0x80}
PREFIXES = {"": 0, "M": 0x02, "m": 0x08, "k": 0x20, "n": 0x40, "u": 0x80}


class Multimeter(Device):
    """Streams the display: a 0xE0 start byte, then 14 bytes, byte i holding i in its high nibble.
    As a real meter is unreadable at another rate, it streams only while its line is at 2400 baud."""

    def __init__(self, args):
        super().__init__(args.link)
        self.display = None
        if args.show:
            self.command(["show"] + args.show.split())
        threading.Thread(target=self.stream, daemon=True).start()

    def handle(self, *frame_fields):
        pass

    def command(self, words):
        if words[0] != "show":                      # show <value> <unit>, e.g. show -12.34 V
            return super().command(words)
        text, unit = words[1], words[2]
        sign, text = text.startswith("-"), text.lstrip("-")
        digits = text.replace(".", "").rjust(4)    # leading blanks, as the meter shows them
        point = text.find(".")
        if point >= 0:      # the point's place among the padded digits
            point += len(digits) - len(text) + 1
        prefix = unit[:-len([u for u in UNITS if unit.endswith(u)][-1])]
        units, resolution = UNITS[unit[len(prefix):]], PREFIXES[prefix]
        nibbles = [0] * 14
        for i, digit in enumerate(digits):
            code = DIGITS[digit]
            mark = sign if i == 0 else (point == i)
            nibbles[1 + 2 * i] = (mark << 3) | (code >> 4)
            nibbles[2 + 2 * i] = code & 0x0F
        nibbles[9:13] = [resolution >> 4, resolution & 0x0F, units >> 4, units & 0x0F]
        self.display = bytes([0xE0] + [(i << 4) | n for i, n in enumerate(nibbles)])

    def stream(self):
        while True:
            if self.display and termios.tcgetattr(self.slave)[5] == termios.B2400:
                self.send(self.display)
            time.sleep(0.1)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--stay", action="store_true", help="keep serving when standard input ends")
    parser.add_argument("device", choices=["robot", "station", "ate", "multimeter"])
    parser.add_argument("--link")
    parser.add_argument("--family", default="RX_robot", choices=FAMILIES[1:])
    parser.add_argument("--serial", default="MB0001")
    parser.add_argument("--robot-serial", default="R0001")
    parser.add_argument("--ble-name")
    parser.add_argument("--ble-port", type=int, default=9150)
    parser.add_argument("--show")
    args = parser.parse_args()
    device = {"robot": Robot, "station": Station, "ate": Ate, "multimeter": Multimeter}[args.device](args)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))     # ends through the finally below, which removes the link
    out("READY", args.link or os.ttyname(device.slave))
    try:
        for line in sys.stdin:
            words = line.split()
            if words == ["quit"]:
                break
            if words:
                device.command(words)
        else:
            if args.stay:
                threading.Event().wait()
    finally:
        device.close()


if __name__ == "__main__":
    main()
