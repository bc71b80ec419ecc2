#!/usr/bin/env python3
"""Stand-in for an external NMEA 0183 GPS receiver, and for a device that listens to NMEA output.

GPS: once a second GGA, RMC, GSA, GSV and GST for an aircraft flying a straight track from
--lat/--lon at --knots on --track, sent over
  --pty           a pseudo-terminal; its path is printed (GPS / NmeaReceiver open serial ports by name)
  --udp HOST:PORT UDP datagrams
  --file FILE     SECONDS seconds of "ms:sentence" lines, the GPS's own raw-log playback format
Listener (an autopilot or panel receiver on the NMEA output port):
  --listen        a pseudo-terminal whose path is printed; every sentence the app writes to it is
                  printed with its checksum verified ("ok"/"bad")
"""
import argparse, math, os, socket, sys, time


def sentence(body):
    cs = 0
    for c in body:
        cs ^= ord(c)
    return '$%s*%02X' % (body, cs)


def dm(deg, digits):
    a = abs(deg)
    d = int(a)
    return '%0*d%07.4f' % (digits, d, (a - d) * 60)


def fix_sentences(t, args, now):
    nm = args.knots * t / 3600.0
    tr = math.radians(args.track)
    lat = args.lat + nm / 60.0 * math.cos(tr)
    lon = args.lon + nm / 60.0 * math.sin(tr) / math.cos(math.radians(args.lat))
    g = time.gmtime(now)
    hms = time.strftime('%H%M%S', g) + '.00'
    ymd = time.strftime('%d%m%y', g)
    la = dm(lat, 2) + ',' + ('N' if lat >= 0 else 'S')
    lo = dm(lon, 3) + ',' + ('E' if lon >= 0 else 'W')
    sats = [(5, 40, 83, 46), (7, 70, 18, 44), (13, 25, 250, 40), (20, 55, 310, 42), (30, 15, 150, 35)]
    out = [sentence('GPGGA,%s,%s,%s,2,%02d,0.9,%.1f,M,-17.0,M,,' % (hms, la, lo, len(sats), args.alt / 3.28084)),
           sentence('GPRMC,%s,A,%s,%s,%.1f,%.1f,%s,15.6,E,D' % (hms, la, lo, args.knots, args.track, ymd)),
           sentence('GPGSA,A,3,' + ','.join('%02d' % s[0] for s in sats) + ',' * (12 - len(sats)) + ',1.6,0.9,1.3'),
           sentence('GPGST,%s,1.2,1.8,1.1,45.0,1.4,1.3,2.5' % hms)]
    for i in range(0, len(sats), 4):
        part = sats[i:i + 4]
        out.append(sentence('GPGSV,%d,%d,%02d,' % ((len(sats) + 3) // 4, i // 4 + 1, len(sats)) +
                            ','.join('%02d,%02d,%03d,%02d' % s for s in part)))
    return out


def listen():
    master, slave = os.openpty()
    print(os.ttyname(slave), flush=True)
    buf = b''
    while True:
        data = os.read(master, 4096)
        if not data:
            break
        buf += data
        while b'\n' in buf:
            line, buf = buf.split(b'\n', 1)
            s = line.decode('ascii', 'replace').strip()
            if s.startswith('$') and '*' in s:
                body, cs = s[1:].rsplit('*', 1)
                ok = sentence(body).endswith('*' + cs.upper())
                print(('ok  ' if ok else 'bad ') + s, flush=True)


def main():
    p = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    g = p.add_mutually_exclusive_group(required=True)
    g.add_argument('--pty', action='store_true')
    g.add_argument('--udp')
    g.add_argument('--file')
    g.add_argument('--listen', action='store_true')
    p.add_argument('--seconds', type=int, default=0, help='0 = run until stopped')
    p.add_argument('--lat', type=float, default=47.45)
    p.add_argument('--lon', type=float, default=-122.31)
    p.add_argument('--alt', type=float, default=3500, help='feet')
    p.add_argument('--knots', type=float, default=110)
    p.add_argument('--track', type=float, default=90)
    args = p.parse_args()
    if args.listen:
        return listen()
    start = time.time()
    if args.file:
        with open(args.file, 'w') as f:
            for t in range(max(args.seconds, 1)):
                for s in fix_sentences(t, args, start + t):
                    f.write('%d:%s\n' % (t * 1000, s))
        return
    if args.udp:
        host, port = args.udp.rsplit(':', 1)
        sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        send = lambda text: sock.sendto(text.encode('ascii'), (host, int(port)))
    else:
        master, slave = os.openpty()
        print(os.ttyname(slave), flush=True)
        send = lambda text: os.write(master, text.encode('ascii'))
    t = 0
    while args.seconds <= 0 or t < args.seconds:
        send(''.join(s + '\r\n' for s in fix_sentences(t, args, time.time())))
        t += 1
        time.sleep(1)


if __name__ == '__main__':
    main()
