#!/usr/bin/env python3
"""Stand-in for a Dynon SkyView display's Wi-Fi link (the "Solrator" protobuf messages).

UDP: once a second a PB_BcastMsg heartbeat, GPS fix and ADAHRS attitude, and an ADS-B message
carrying GDL90 frames (from gdl90_device.py), sent to --udp HOST:PORT (the code listens on 8384).
TCP: a transaction server on --tcp-port (the code connects to 64099): it reads each request
(big-endian length + PB_Data_TransactionRequest, then payload blocks of length, CRC-32, bytes),
checks the CRCs, prints what was pushed (stream config rates, flight-plan waypoints) and answers
TransactionReplyTypeSuccess, or AckWrong when a block's CRC is wrong.
The enum numbers are those of Solrator/PB_Enums.cs.
"""
import argparse, math, os, socket, struct, sys, threading, time, zlib

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import gdl90_device

BCAST_HEARTBEAT, BCAST_GPS, BCAST_ADAHRS, BCAST_ADSB = 0, 1, 2, 3
REQ_STREAM_CONFIG, REQ_FLIGHT_PLAN = 1, 2
REPLY_ACK_WRONG, REPLY_SUCCESS = 0, 1


def varint(v):
    out = bytearray()
    v &= (1 << 64) - 1
    while True:
        b = v & 0x7F
        v >>= 7
        out.append(b | (0x80 if v else 0))
        if not v:
            return bytes(out)


def key(field, wire):
    return varint(field << 3 | wire)


def f_varint(field, v):
    return key(field, 0) + varint(v)


def f_float(field, v):
    return key(field, 5) + struct.pack('<f', v)


def f_bytes(field, b):
    return key(field, 2) + varint(len(b)) + b


def parse(buf):
    """Yields (field, wire, value) of one protobuf message."""
    i = 0
    while i < len(buf):
        k, i = read_varint(buf, i)
        field, wire = k >> 3, k & 7
        if wire == 0:
            v, i = read_varint(buf, i)
        elif wire == 5:
            v = struct.unpack('<f', buf[i:i + 4])[0]; i += 4
        elif wire == 1:
            v = buf[i:i + 8]; i += 8
        elif wire == 2:
            n, i = read_varint(buf, i)
            v = buf[i:i + n]; i += n
        else:
            raise ValueError('wire type %d' % wire)
        yield field, wire, v


def read_varint(buf, i):
    v = shift = 0
    while True:
        b = buf[i]; i += 1
        v |= (b & 0x7F) << shift
        shift += 7
        if not b & 0x80:
            return v, i


def bcast(msg_type, field=None, sub=b''):
    m = f_bytes(1, b'SKYVIEW-STANDIN') + f_varint(3, msg_type)
    if field:
        m += f_bytes(field, sub)
    return m


def udp_loop(args):
    host, port = args.udp.rsplit(':', 1)
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.setsockopt(socket.SOL_SOCKET, socket.SO_BROADCAST, 1)
    t = 0
    while args.seconds <= 0 or t < args.seconds:
        now = int(time.time())
        hb = f_bytes(1, b'SKYVIEW-STANDIN') + f_varint(2, now) + f_bytes(3, b'127.0.0.1') + f_varint(4, args.tcp_port) + f_varint(5, 1)
        geo = f_float(1, args.lat + 110 * t / 3600.0 / 60.0) + f_float(2, args.lon)
        gps = f_varint(1, now) + f_bytes(2, geo) + f_float(3, args.alt / 3.28084) + f_float(4, 110.0) + f_float(5, 0.0) + f_varint(7, 1)
        roll = 10 * math.sin(t / 10.0)
        adahrs = (f_varint(1, now) + f_varint(3, 1) + f_float(4, 2.0) + f_varint(5, 1) + f_float(6, roll) +
                  f_varint(7, 1) + f_float(8, 0.0))
        adsb = f_bytes(1, gdl90_device.second_of_data(t, args))
        for m in (bcast(BCAST_HEARTBEAT, 4, hb), bcast(BCAST_GPS, 5, gps), bcast(BCAST_ADAHRS, 6, adahrs), bcast(BCAST_ADSB, 7, adsb)):
            sock.sendto(m, (host, int(port)))
        t += 1
        time.sleep(1)


def read_exact(conn, n):
    data = b''
    while len(data) < n:
        chunk = conn.recv(n - len(data))
        if not chunk:
            raise EOFError
        data += chunk
    return data


def describe(req_type, payload):
    if req_type == REQ_STREAM_CONFIG:
        rates = {f: v for f, _, v in parse(payload)}
        return 'stream config adahrs=%.1fHz gps=%.1fHz adsb=%.1f' % (rates.get(1, 0), rates.get(2, 0), rates.get(3, 0))
    if req_type == REQ_FLIGHT_PLAN:
        wpts = []
        for f, _, v in parse(payload):
            if f == 2:
                w = {ff: vv for ff, _, vv in parse(v)}
                geo = {ff: vv for ff, _, vv in parse(w.get(2, b''))}
                wpts.append('%s(type %d, %.4f %.4f)' % (w.get(1, b'').decode(), w.get(3, 0), geo.get(1, 0.0), geo.get(2, 0.0)))
        return 'flight plan: ' + ' '.join(wpts)
    return 'request type %d, %d payload bytes' % (req_type, len(payload))


def handle(conn):
    with conn:
        n = struct.unpack('>I', read_exact(conn, 4))[0]
        req = {f: v for f, _, v in parse(read_exact(conn, n))}
        req_type, length = req.get(1, 0), req.get(2, 0)
        payload, ok = b'', True
        while len(payload) < length:
            size, crc = struct.unpack('>Ii', read_exact(conn, 8))
            block = read_exact(conn, size)
            ok &= (zlib.crc32(block) & 0xFFFFFFFF) == (crc & 0xFFFFFFFF)
            payload += block
        print(('' if ok else 'BAD CRC ') + describe(req_type, payload), flush=True)
        reply = f_varint(1, REPLY_SUCCESS if ok else REPLY_ACK_WRONG)
        conn.sendall(struct.pack('>I', len(reply)) + reply)


def tcp_loop(args):
    srv = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    srv.bind(('127.0.0.1', args.tcp_port))
    srv.listen(4)
    print('listening on 127.0.0.1:%d' % args.tcp_port, flush=True)
    while True:
        conn, _ = srv.accept()
        try:
            handle(conn)
        except Exception as e:
            print('transaction failed: %s' % e, flush=True)


def main():
    p = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    p.add_argument('--udp', default='127.0.0.1:8384')
    p.add_argument('--tcp-port', type=int, default=64099)
    p.add_argument('--seconds', type=int, default=0, help='0 = run until stopped')
    p.add_argument('--lat', type=float, default=47.45)
    p.add_argument('--lon', type=float, default=-122.31)
    p.add_argument('--alt', type=float, default=3500)
    args = p.parse_args()
    threading.Thread(target=tcp_loop, args=(args,), daemon=True).start()
    udp_loop(args)


if __name__ == '__main__':
    main()
