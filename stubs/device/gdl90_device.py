#!/usr/bin/env python3
"""Stand-in for an ADS-B receiver (GDL90 over Wi-Fi UDP, a serial line, or a recorded file).

Generates what a receiver sends once a second: heartbeat, ownship report and geometric altitude,
traffic reports for two aircraft circling the ownship, an AHRS message (0x65 sub-id 1), and a FIS-B
uplink carrying a regional NEXRAD block and a DLAC text product (METAR). esectional.exe decodes it
with AdsbMessageParser / AdsbDevice.

Transports (the ones the code opens):
  --udp HOST:PORT   UDP datagrams, e.g. 127.0.0.1:4000 (UDPSerialPort, the brands' default port)
  --pty             a pseudo-terminal; its path is printed (SmartSerialPort opens it by name)
  --raw FILE        the bytes of SECONDS seconds into FILE (SerialDevices/FileBasedPort)
  --log FILE        SECONDS seconds in the ADS-B stream log format (AdsbStreamRecorder/Playback)
Position: --lat/--lon (default 47.45 -122.31), --alt feet.
"""
import argparse, math, os, socket, struct, sys, time

CRC_TABLE = []
for i in range(256):
    crc = i << 8
    for _ in range(8):
        crc = ((crc << 1) ^ (0x1021 if crc & 0x8000 else 0)) & 0xFFFF
    CRC_TABLE.append(crc)


def crc16(data):
    crc = 0
    for b in data:
        crc = (CRC_TABLE[crc >> 8] ^ (crc << 8) ^ b) & 0xFFFF
    return crc


def frame(msg):
    crc = crc16(msg)
    body = bytes(msg) + bytes([crc & 0xFF, crc >> 8])
    out = bytearray([0x7E])
    for b in body:
        if b in (0x7E, 0x7D):
            out += bytes([0x7D, b ^ 0x20])
        else:
            out.append(b)
    out.append(0x7E)
    return bytes(out)


SCALE = 180.0 / (1 << 23)


def latlon24(deg):
    return int(round(deg / SCALE)) & 0xFFFFFF


def report(msg_id, address, lat, lon, alt_ft, knots, track_deg, callsign, vs_fpm=0, emitter=1):
    """GDL90 ownship (10) / traffic (20) report, 28 bytes."""
    m = bytearray(28)
    m[0] = msg_id
    m[1] = 0x00  # alert status 0, address type 0 (ADS-B with ICAO address)
    m[2:5] = bytes([(address >> 16) & 0xFF, (address >> 8) & 0xFF, address & 0xFF])  # most significant byte first
    la, lo = latlon24(lat), latlon24(lon)
    m[5:8] = la.to_bytes(3, 'big')
    m[8:11] = lo.to_bytes(3, 'big')
    alt = max(0, min(0xFFE, int((alt_ft + 1000) / 25)))
    m[11] = alt >> 4
    m[12] = ((alt & 0x0F) << 4) | 0x09  # airborne, true track
    m[13] = 0xA9  # NIC 10, NACp 9
    hv = min(0xFFE, int(knots))
    vv = int(vs_fpm / 64) & 0xFFF
    m[14] = hv >> 4
    m[15] = ((hv & 0x0F) << 4) | (vv >> 8)
    m[16] = vv & 0xFF
    m[17] = int(track_deg / 360.0 * 256) & 0xFF
    m[18] = emitter
    m[19:27] = callsign.ljust(8)[:8].encode('ascii')
    m[27] = 0x00
    return bytes(m)


def heartbeat(now):
    secs = int(now) % 86400
    return bytes([0x00, 0x81, ((secs >> 16) & 1) << 7, secs & 0xFF, (secs >> 8) & 0xFF, 0, 0])


def geo_altitude(alt_ft):
    v = int(alt_ft / 5) & 0xFFFF
    return bytes([11, v >> 8, v & 0xFF, 0x00, 0x0A])


def ahrs(roll_deg, pitch_deg, heading_deg):
    def s16(v):
        return struct.pack('>h', int(round(v * 10)))
    return bytes([0x65, 0x01]) + s16(roll_deg) + s16(pitch_deg) + s16(heading_deg) + b'\x7f\xff\x7f\xff'


DLAC = {chr(ord('A') + i): i + 1 for i in range(26)}
for i, c in enumerate(' !"#$%&\'()*+,-./0123456789:;<=>?'):
    DLAC[c] = 32 + i


def dlac(text):
    codes = [DLAC.get(c, 32) for c in text.upper()] + [0]
    while len(codes) % 4:
        codes.append(0)
    out = bytearray()
    for i in range(0, len(codes), 4):
        v = (codes[i] << 18) | (codes[i + 1] << 12) | (codes[i + 2] << 6) | codes[i + 3]
        out += v.to_bytes(3, 'big')
    return bytes(out)


def info_frame(product_id, hour, minute, payload):
    apdu = bytes([(product_id >> 6) & 0x1F, ((product_id & 0x3F) << 2),
                  (hour & 0x1F) << 2 | (minute >> 4), (minute & 0x0F) << 4]) + payload
    n = len(apdu)
    return bytes([n >> 1, (n & 1) << 7 | 0x00]) + apdu


def uplink(lat, lon, now):
    t = time.gmtime(now)
    # Regional NEXRAD block near the position: block number from the 4-minute grid, run-length
    # coded bins (intensity 3 for the first 32 bins, then empty).
    block_number = (int((lat) * 15) * 450 + int(((lon + 360) % 360) * 1.25)) & 0xFFFFF
    nexrad = bytes([0x80 | (block_number >> 16), (block_number >> 8) & 0xFF, block_number & 0xFF,
                    (31 << 3) | 3, (31 << 3) | 0, (31 << 3) | 0, (31 << 3) | 0])
    metar = 'METAR KSEA %02d%02d53Z 18008KT 10SM FEW040 12/06 A3012' % (t.tm_mday, t.tm_hour)
    frames = info_frame(63, t.tm_hour, t.tm_min, nexrad) + info_frame(413, t.tm_hour, t.tm_min, dlac(metar))
    app = frames + bytes(432 - len(frames))
    la = int(round(lat / (360.0 / (1 << 24)))) & 0x7FFFFF
    lo = int(round(((lon + 360.0) % 360.0) / (360.0 / (1 << 24)))) & 0xFFFFFF
    hdr = bytearray(8)
    hdr[0] = (la >> 15) & 0xFF
    hdr[1] = (la >> 7) & 0xFF
    hdr[2] = ((la & 0x7F) << 1) | (lo >> 23)
    hdr[3] = (lo >> 15) & 0xFF
    hdr[4] = (lo >> 7) & 0xFF
    hdr[5] = ((lo & 0x7F) << 1) | 1
    return bytes([7, 0xFF, 0xFF, 0xFF]) + bytes(hdr) + app


def second_of_data(t, args):
    lat, lon, alt = args.lat, args.lon, args.alt
    track = (t * 3) % 360
    out = [frame(heartbeat(time.time())),
           frame(report(10, 0xA12345, lat, lon, alt, 110, track, 'N12345')),
           frame(geo_altitude(alt + 150)),
           frame(ahrs(10 * math.sin(t / 10.0), 2.0, track))]
    for i, (radius_nm, dalt) in enumerate(((2.0, 500), (4.0, -1200))):
        a = math.radians((t * 6 + i * 180) % 360)
        tlat = lat + radius_nm / 60.0 * math.cos(a)
        tlon = lon + radius_nm / 60.0 * math.sin(a) / math.cos(math.radians(lat))
        out.append(frame(report(20, 0xAB0000 + i, tlat, tlon, alt + dalt, 120, (math.degrees(a) + 90) % 360, 'TFC%d' % i)))
    if t % 5 == 0:
        out.append(frame(uplink(lat, lon, time.time())))
    return b''.join(out)


def main():
    p = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    g = p.add_mutually_exclusive_group(required=True)
    g.add_argument('--udp')
    g.add_argument('--pty', action='store_true')
    g.add_argument('--raw')
    g.add_argument('--log')
    p.add_argument('--seconds', type=int, default=60)
    p.add_argument('--lat', type=float, default=47.45)
    p.add_argument('--lon', type=float, default=-122.31)
    p.add_argument('--alt', type=float, default=3500)
    args = p.parse_args()

    if args.raw:
        with open(args.raw, 'wb') as f:
            for t in range(args.seconds):
                f.write(second_of_data(t, args))
        return
    if args.log:
        with open(args.log, 'wb') as f:
            f.write(struct.pack('<qi', int((time.time() + 62135596800) * 10 ** 7), 99))
            for t in range(args.seconds):
                data = second_of_data(t, args)
                f.write(struct.pack('<ii', t * 1000, len(data)) + data)
            f.write(struct.pack('<i', 0x7FFFFFFF))
        return
    if args.udp:
        host, port = args.udp.rsplit(':', 1)
        sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        send = lambda data: sock.sendto(data, (host, int(port)))
    else:
        master, slave = os.openpty()
        print(os.ttyname(slave), flush=True)
        send = lambda data: os.write(master, data)
    t = 0
    while args.seconds <= 0 or t < args.seconds:
        send(second_of_data(t, args))
        t += 1
        time.sleep(1)


if __name__ == '__main__':
    main()
