#!/usr/bin/env python3
"""Stand-in for the remote terminal unit, which can't be had here.

    python3 stubs/rtu_device.py LINK FOLDER

Opens a pty pair, links LINK to its slave end and answers as the device:
- a line NAME=VALUE keeps the value and answers CMD OK; NAME? answers NAME=VALUE and CMD OK;
  any other line answers CMD ERR;
- the line "ymodem" makes it wait for a file sent by YMODEM (it sends C once a second): header,
  data blocks, EOT (NAKed the first time, as a receiver does) and the closing header;
- from idle, an SOH starts a file sent as YModem2.cs sends it;
- every byte received is appended to FOLDER/received.bin; received files are saved in FOLDER.
"""
import os
import select
import sys
import time
import tty

SOH, STX, EOT, ACK, NAK = 0x01, 0x02, 0x04, 0x06, 0x15


def crc_xmodem(data):
    crc = 0
    for b in data:
        crc ^= b << 8
        for _ in range(8):
            crc = ((crc << 1) ^ 0x1021) if crc & 0x8000 else crc << 1
            crc &= 0xFFFF
    return crc


def crc_a001(data):
    crc = 0xFFFF
    for b in data:
        crc ^= b
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return crc


def parse_header(data, base):
    """name, size from 128 header bytes: name, 0, size (decimal for YMODEM, hex for YModem2), 0."""
    name, rest = data.split(b'\0', 1)
    size = rest.split(b'\0', 1)[0]
    return name.decode('utf-8', 'replace'), int(size or b'0', base)


class Device:
    def __init__(self, master, folder):
        self.master = master
        self.folder = folder
        self.values = {}
        self.buf = b''
        self.mode = 'idle'
        self.c_sent = 0
        self.last_c = 0
        self.name = None
        self.size = 0
        self.content = b''
        self.expected = 1
        self.eots = 0

    def send(self, data):
        os.write(self.master, data)

    def save(self):
        data = self.content[:self.size]
        path = os.path.join(self.folder, os.path.basename(self.name.replace('\\', '/')))
        with open(path, 'wb') as f:
            f.write(data)
        print('received %s: %d bytes, sum %d' % (self.name, len(data), sum(data)), flush=True)
        self.mode = 'idle'

    def line(self, text):
        text = text.rstrip('\r')
        if text == 'ymodem':
            self.mode, self.c_sent, self.last_c = 'ymodem', 0, 0
            return
        if '=' in text:
            name, value = text.split('=', 1)
            self.values[name] = value
            self.send(b'CMD OK\r\n')
        elif text.endswith('?') and text[:-1] in self.values:
            self.send(('%s=%s\r\nCMD OK\r\n' % (text[:-1], self.values[text[:-1]])).encode())
        else:
            self.send(b'CMD ERR\r\n')

    def step(self):
        """Handles what is complete in the buffer; False when more bytes are needed."""
        b = self.buf
        if not b:
            return False
        if self.mode == 'idle':
            if b[0] == SOH:
                if len(b) < 133:
                    return False
                self.buf = b[133:]
                if crc_a001(b[3:131]) != (b[131] | b[132] << 8):
                    self.send(bytes([NAK]))
                    return True
                self.name, self.size = parse_header(b[3:131], 16)
                self.content, self.expected, self.mode = b'', 0, 'ymodem2'
                self.send(bytes([ACK]))
                return True
            if b'\n' not in b:
                return False
            text, self.buf = b.split(b'\n', 1)
            self.line(text.decode('latin-1'))
            return True
        if self.mode == 'ymodem2':
            if b[0] == EOT:
                self.buf = b[1:]
                self.save()
                return True
            length = min(128, self.size - len(self.content))
            if len(b) < 3 + length:
                return False
            if b[0] == SOH and b[1] == self.expected & 0xFF and b[2] == 255 - b[1]:
                self.content += b[3:3 + length]
                self.expected += 1
                self.send(bytes([ACK]))
            else:
                self.send(bytes([NAK]))
            self.buf = b[3 + length:]
            return True
        # ymodem: header, data blocks, EOT, closing block
        if self.mode == 'ymodem_data' and b[0] == EOT:
            self.buf, self.eots = b[1:], self.eots + 1
            self.send(bytes([NAK]) if self.eots == 1 else bytes([ACK]) + b'C')
            if self.eots > 1:
                self.mode = 'ymodem_end'
            return True
        length = 128 if b[0] == SOH else 1024
        if len(b) < length + 5:
            return False
        block, self.buf = b[:length + 5], b[length + 5:]
        data = block[3:-2]
        good = crc_xmodem(data) == (block[-2] << 8 | block[-1]) and block[2] == 255 - block[1]
        if not good or (self.mode == 'ymodem_data' and block[1] != self.expected & 0xFF):
            self.send(bytes([NAK]))
            return True
        self.send(bytes([ACK]))
        if self.mode == 'ymodem':
            self.name, self.size = parse_header(data, 10)
            self.content, self.expected, self.eots, self.mode = b'', 1, 0, 'ymodem_data'
        elif self.mode == 'ymodem_data':
            self.content += data
            self.expected += 1
        else:
            self.save()
        return True

    def tick(self):
        if self.mode == 'ymodem' and not self.buf and time.time() - self.last_c >= 1:
            if self.c_sent >= 10:
                self.mode = 'idle'
                return
            self.send(b'C')
            self.c_sent += 1
            self.last_c = time.time()


def main():
    link, folder = sys.argv[1], sys.argv[2]
    os.makedirs(folder, exist_ok=True)
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    print('device on %s (%s)' % (link, os.ttyname(slave)), flush=True)
    device = Device(master, folder)
    with open(os.path.join(folder, 'received.bin'), 'ab') as received:
        while True:
            ready, _, _ = select.select([master], [], [], 0.1)
            if ready:
                data = os.read(master, 4096)
                received.write(data)
                received.flush()
                device.buf += data
                while device.step():
                    pass
            device.tick()


if __name__ == '__main__':
    main()
