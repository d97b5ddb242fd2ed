#!/usr/bin/env python3
"""Stand-in for an Update target device on the serial line (no real device is rebuilt here).

It makes a pseudo-terminal, keeps its own slave descriptor open and links the slave at the
given path (say COM7 in the program's working folder). It starts as a running device (line
protocol); 0xA4 puts it into the boot loader and 0xA2 restarts it into the line protocol.
It answers what UpdateThread, serialDevicePort and QuavinoProtocol ask (shared/NOTES.md) and
records in the record folder: log.txt (every line received), board_XX.bin (the acknowledged
AVR blocks of board XX), announced.txt (board ids announced with 0xA6) and flash_N.bin (each
flash file written, decoded, named by its letter). Its configuration is what :R took from
file T, and its OSD snapshot (:S) is its file S. SIGUSR1 switches it off: it answers nothing.
SIGTERM stops it. --no-ready: its boot loader does not answer 0xA3; --reject MTSS,MTVV: it
answers N to the lines that start so.

usage: device.py LINK [--record DIR] [--boards 11,12] [--off] [--type VSQ] [--address 0k]
                 [--no-ready] [--reject MTSS,MTVV]
"""
import argparse, os, select, signal, sys, tty

VERSION, BOOT_LOADER_VERSION, C9_VERSION, EEPROM_LAYOUT = "312", "105", "201", 3
DIGITS = "0123456789abcdefghijklmnopqrstuvwxyzGHIJKLMNOPQRSTUVWXYZ()*+,-./"
COMMANDS = (0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0xA6)


def decode_base_64(text):
    bits = nbits = 0
    out = bytearray()
    for ch in text:
        bits = (bits << 6) | DIGITS.index(ch)
        nbits += 6
        if nbits >= 8:
            nbits -= 8
            out.append((bits >> nbits) & 0xFF)
    return bytes(out)


def encode_base_64(data):
    out = ""
    for i in range(0, len(data), 3):
        group = data[i:i + 3]
        value = int.from_bytes(group, "big") << (8 * (3 - len(group)))
        out += "".join(DIGITS[(value >> shift) & 0x3F] for shift in (18, 12, 6, 0))[:len(group) + 1]
    return out


def decode_rle(data):
    out = bytearray()
    last = None
    i = 0
    while i < len(data):
        ch = data[i]
        i += 1
        out.append(ch)
        if ch == last:
            count = data[i] if i < len(data) else 0
            i += 1
            out += bytes([ch]) * count
            last = None
        else:
            last = ch
    return bytes(out)


def encode_rle(data, limit):
    """Returns (rle bytes of at most limit, source bytes used); a run is never split."""
    out = bytearray()
    i = 0
    while i < len(data) and len(out) < limit:
        n = 1
        while i + n < len(data) and data[i + n] == data[i] and n < 256:
            n += 1
        if n == 1:
            out.append(data[i])
        elif len(out) + 3 <= limit:
            out += bytes([data[i], data[i], n - 2])
        else:
            break
        i += n
    return bytes(out), i


class Device:
    def __init__(self, args):
        self.args = args
        self.boards = None if args.boards is None else {int(b, 0) for b in args.boards.split(",")}
        self.off = args.off
        self.boot_loader = False
        self.board = None
        self.after_id = False
        self.files = {}
        self.registers = {}
        self.serial = ""
        self.configuration = b""
        self.writing = None
        self.reading = None
        os.makedirs(args.record, exist_ok=True)

    def record(self, name, data, mode="ab"):
        with open(os.path.join(self.args.record, name), mode) as f:
            f.write(data)

    def send(self, data):
        if not self.off:
            os.write(self.master, data)

    def read(self):
        while True:
            try:
                ready, _, _ = select.select([self.master], [], [], 0.5)
            except InterruptedError:
                continue
            if ready:
                return os.read(self.master, 1)[0]

    def run(self, link):
        self.master, self.slave = os.openpty()
        tty.setraw(self.slave)
        if os.path.lexists(link):
            os.remove(link)
        os.symlink(os.ttyname(self.slave), link)
        line = bytearray()
        while True:
            b = self.read()
            if self.off:
                continue
            if self.boot_loader:
                self.boot_loader_byte(b)
            elif not line and b in COMMANDS:
                self.command_byte(b)
            elif b == 0x0A:
                self.line(line.rstrip(b"\r").decode("latin-1"))
                line = bytearray()
            else:
                line.append(b)

    def command_byte(self, b):
        if b == 0xA4:
            self.boot_loader = True
            self.board = None
            self.send(b"\x11")
        elif b == 0xA5:
            self.send(b"ALLCMDEXTSWITCHED\r\n")
        elif b == 0xA6:
            board = self.read()
            self.record("announced.txt", b"%02X\n" % board)
            self.send(b"\x11")
        # 0xA2 restarts a running device: it stays in the line protocol.

    def boot_loader_byte(self, b):
        if b == 0xA4:
            self.send(b"\x11")
        elif b == 0xA3:
            if not self.args.no_ready:
                self.send(b"\x88")
        elif b == 0xA5:
            board = self.read()
            self.read()
            self.send(bytes([1 if self.present(board) else 0]))
        elif b == 0xA0:
            board, check = self.read(), self.read()
            if board ^ check != 0xFF:
                self.send(b"\x22")
            elif self.present(board):
                self.board = board
                self.after_id = True
                self.send(b"\x11")
                return
            else:
                self.board = None
                self.send(b"\x44")
        elif b == 0xA6:
            board = self.read()
            self.record("announced.txt", b"%02X\n" % board)
            self.send(b"\x11")
        elif b == 0xA2:
            self.boot_loader = False
        elif b == 0xFF and self.after_id:
            self.read()
            self.send(b"\x11")
        elif self.board is not None:
            low = self.read()
            block = bytes([b, low]) + bytes(self.read() for _ in range(256 * b + low))
            if not self.off:
                self.record("board_%02X.bin" % self.board, block)
            self.send(b"\x11")
        self.after_id = False

    def present(self, board):
        return self.boards is None or board in self.boards

    def line(self, text):
        self.record("log.txt", (text + "\n").encode("latin-1"))
        header = ""
        if self.args.address and len(text) > 4 and text.startswith(self.args.address):
            header = text[2:4] + text[0:2]
            text = text[4:]
        answer = self.answer(text)
        if answer is not None:
            self.send((header + answer + "\r\n").encode("latin-1"))

    def answer(self, text):
        if self.args.reject and text.startswith(tuple(self.args.reject.split(","))):
            return "N"
        if text == "MTDT":
            return "AMTDT" + self.args.type
        if text == "MTVV":
            return "AMTVV%s/%s" % (VERSION, BOOT_LOADER_VERSION)
        if text == "MTV9":
            return "AMTV9" + C9_VERSION
        if text == "MTEL":
            return "AMTEL%02x" % EEPROM_LAYOUT
        if text == "MTSG":
            return "AMTSG" + self.serial
        if text.startswith("MTSS"):
            self.serial = text[4:]
            return "A"
        if text.startswith("?W"):
            return self.write_flash(text[2:])
        if text.startswith("?R"):
            return self.read_flash(text[2:])
        if text == "?X":
            return "A"
        if text == ":W":
            self.files["T"] = self.configuration
            return "A"
        if text == ":R":
            self.configuration = self.files.get("T", b"")
            return "A"
        if text == ":S":
            self.files["T"] = self.files.get("S", b"")
            return "A"
        if text in ("A", "N"):
            return None
        if text[:1] in ("R", "W") and text[1:2].isdigit() or text[:2] in ("RI", "WI"):
            return self.register(text)
        return "A"

    def register(self, text):
        if text[1] == "I":
            key, length, data = text[1:9], int(text[9]), text[10:]
        else:
            key, length, data = text[1:6], DIGITS.index(text[6]), text[7:]
        if text[0] == "W":
            self.registers[key] = bytes.fromhex(data)
            return "A"
        return text + self.registers.get(key, b"").ljust(length, b"\0")[:length].hex()

    def write_flash(self, text):
        if text[0] == "S":
            self.writing = (text[7], bytearray())
        elif text[0] == "N" and self.writing:
            self.writing[1].extend(decode_rle(decode_base_64(text[1:])))
        elif text[0] == "E" and self.writing:
            name, data = self.writing
            self.files[name] = bytes(data)
            self.record("flash_%s.bin" % name, bytes(data), "wb")
            self.writing = None
        else:
            return "N"
        return "A"

    def read_flash(self, text):
        if text[0] == "S":
            self.reading = [self.files.get(text[1], b""), 0]
            return "A%06x" % len(self.reading[0])
        if text[0] == "N" and self.reading:
            data, position = self.reading
            rle, used = encode_rle(data[position:], 24)
            self.reading[1] += used
            return "A" + encode_base_64(rle)
        return "N"


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("link")
    parser.add_argument("--record", default="device-record")
    parser.add_argument("--boards", help="board ids present, e.g. 11,12 (default: every id)")
    parser.add_argument("--off", action="store_true", help="switched off: answers nothing")
    parser.add_argument("--type", default="VSQ", help="device type answer: VSQ, VMA or VM9")
    parser.add_argument("--address", default="", help="own address for addressed frames, e.g. 0k")
    parser.add_argument("--no-ready", action="store_true", help="the boot loader does not answer 0xA3")
    parser.add_argument("--reject", default="", help="answer N to lines starting so, e.g. MTSS,MTVV")
    args = parser.parse_args()
    device = Device(args)

    def switch_off(signum, frame):
        device.off = True

    def stop(signum, frame):
        if os.path.islink(args.link):
            os.remove(args.link)
        sys.exit(0)

    signal.signal(signal.SIGUSR1, switch_off)
    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    device.run(args.link)


if __name__ == "__main__":
    main()
