#!/usr/bin/env python3
"""Stand-in for IP-KVM units (devices that can't be had here).

Plays one or more units on this machine, each on its own loopback address, with its own uuid,
device-type URN, friendly name and MAC:
  - unicast SSDP on UDP port 51900 of its address: answers an M-SEARCH whose ST is its URN;
  - with --multicast (only inside a network namespace of the run's own): SSDP on
    239.255.255.250:1900, answering M-SEARCH and announcing itself;
  - its web service over HTTPS on port 443 of its address (self-signed certificate):
    /json/reply/RetrieveContext returns its Context (long-polls up to 2 s while the caller's
    marks are current), /json/reply/RetrieveCurrentUser answers the signed-in user for right
    Basic credentials and 401 for wrong ones.

Usage: unit.py [--multicast] [--user NAME:PASSWORD:admin|user|defaultadmin ...]
               --unit ADDRESS,UUID,tx|rx,FRIENDLY_NAME,MAC [--unit ...]
Prints "ready" when listening, then reads commands on standard input, one a line:
  busy ADDRESS on|off    answer 503 to web service calls, or stop doing so
  away ADDRESS           stop answering anything (sockets closed)
  back ADDRESS           answer again
  rename ADDRESS NAME    change the friendly name (its settings mark grows)
  nointerfaces ADDRESS   leave the interface list out of its common information (that mark grows)
"""
import argparse, base64, json, os, socket, ssl, subprocess, sys, tempfile, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

URNS = {'tx': 'urn:schemas-upnp-org:device:mono-upnp-extio3-tx-device:1.1',
        'rx': 'urn:schemas-upnp-org:device:mono-upnp-extio3-rx-device:1.1'}
DEVICE_TYPES = {'tx': 'Transmitter', 'rx': 'Receiver'}
MARKS = ['BootMark', 'CommonInfoMark', 'InfoMark', 'CommonSettingsMark', 'SettingsMark', 'StatisticsMark']


def ssdp_response(unit):
    return ('HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\n'
            'LOCATION: http://%s/description.xml\r\nSERVER: Linux/1.0 UPnP/1.1 unit-stand-in/1.0\r\n'
            'ST: %s\r\nUSN: uuid:%s::%s\r\n\r\n' % (unit.address, unit.urn, unit.uuid, unit.urn)).encode()


def ssdp_search_target(data):
    lines = data.decode('utf-8', 'replace').split('\r\n')
    if not lines[0].startswith('M-SEARCH'):
        return None
    for line in lines[1:]:
        if line.lower().startswith('st:'):
            return line[3:].strip()
    return None


class Unit:
    def __init__(self, spec, users, certificate):
        self.address, self.uuid, kind, self.name, mac = spec.split(',')
        self.urn, self.device_type = URNS[kind], DEVICE_TYPES[kind]
        self.mac = mac.replace(':', '').upper()
        self.users, self.certificate = users, certificate
        self.marks = dict((m, 1) for m in MARKS)
        self.marks['UserAccountMark'] = 1
        self.busy = False
        self.interfaces = True
        self.changed = threading.Condition()
        self.udp = self.https = None

    def context(self):
        common = {'DeviceType': self.device_type}
        if self.interfaces:
            common['EthernetInterfaces'] = [{'InUse': True, 'PhysicalAddress': self.mac}]
        return {'General': dict(self.marks),
                'CommonInformation': common,
                'CommonSettings': {'FriendlyName': self.name},
                'Statistics': []}

    def rename(self, name):
        with self.changed:
            self.name = name
            self.marks['CommonSettingsMark'] += 1
            self.changed.notify_all()

    def drop_interfaces(self):
        with self.changed:
            self.interfaces = False
            self.marks['CommonInfoMark'] += 1
            self.changed.notify_all()

    def start(self):
        self.udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        self.udp.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        self.udp.bind((self.address, 51900))
        threading.Thread(target=self.answer_unicast, args=(self.udp,), daemon=True).start()
        self.https = ThreadingHTTPServer((self.address, 443), handler_for(self))
        self.https.daemon_threads = True
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(*self.certificate)
        self.https.socket = context.wrap_socket(self.https.socket, server_side=True)
        threading.Thread(target=self.https.serve_forever, daemon=True).start()

    def stop(self):
        if self.udp:
            self.udp.close()
            self.https.shutdown()
            self.https.server_close()
            self.udp = self.https = None

    def answer_unicast(self, udp):
        while True:
            try:
                data, sender = udp.recvfrom(4096)
            except OSError:
                return
            if ssdp_search_target(data) == self.urn:
                udp.sendto(ssdp_response(self), sender)


def handler_for(unit):
    class Handler(BaseHTTPRequestHandler):
        def log_message(self, *args):
            pass

        def reply(self, status, body=None, headers=()):
            data = json.dumps(body).encode() if body is not None else b''
            self.send_response(status)
            self.send_header('Content-Type', 'application/json')
            self.send_header('Content-Length', str(len(data)))
            for name, value in headers:
                self.send_header(name, value)
            self.end_headers()
            self.wfile.write(data)

        def do_GET(self):
            url = urlparse(self.path)
            if unit.busy:
                return self.reply(503, {'ResponseStatus': {'Message': 'busy'}})
            if url.path == '/json/reply/RetrieveContext':
                query = parse_qs(url.query)
                asked = dict((m, int(query.get(m, ['0'])[0])) for m in MARKS)
                with unit.changed:
                    unit.changed.wait_for(lambda: any(unit.marks[m] > asked[m] for m in MARKS), 2)
                    return self.reply(200, {'Context': unit.context()})
            if url.path == '/json/reply/RetrieveCurrentUser':
                user = self.signed_in_user()
                if user is None:
                    return self.reply(401, {'ResponseStatus': {'Message': 'unauthorized'}},
                                      [('WWW-Authenticate', 'Basic realm="unit"')])
                return self.reply(200, {'User': user})
            self.reply(404, {'ResponseStatus': {'Message': 'no such request'}})

        def signed_in_user(self):
            header = self.headers.get('Authorization', '')
            if not header.startswith('Basic '):
                return None
            name, _, password = base64.b64decode(header[6:]).decode().partition(':')
            role = unit.users.get((name, password))
            if role is None:
                return None
            return {'Name': name, 'IsAdmin': role in ('admin', 'defaultadmin'), 'IsDefaultAdmin': role == 'defaultadmin'}
    return Handler


def make_certificate(units):
    folder = tempfile.mkdtemp(prefix='unit-cert-')
    key, cert = os.path.join(folder, 'key.pem'), os.path.join(folder, 'cert.pem')
    san = ','.join('IP:' + u.split(',')[0] for u in units)
    subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '30', '-subj', '/CN=IP-KVM unit',
                    '-addext', 'subjectAltName=' + san, '-keyout', key, '-out', cert], check=True, capture_output=True)
    return cert, key


def serve_multicast(units):
    group = '239.255.255.250'
    listener = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    listener.bind(('', 1900))
    listener.setsockopt(socket.IPPROTO_IP, socket.IP_ADD_MEMBERSHIP, socket.inet_aton(group) + socket.inet_aton('127.0.0.1'))
    sender = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sender.setsockopt(socket.IPPROTO_IP, socket.IP_MULTICAST_IF, socket.inet_aton('127.0.0.1'))

    def announce():
        while True:
            for unit in units.values():
                if unit.udp:
                    sender.sendto(('NOTIFY * HTTP/1.1\r\nHOST: %s:1900\r\nCACHE-CONTROL: max-age=1800\r\n'
                                   'LOCATION: http://%s/description.xml\r\nNT: %s\r\nNTS: ssdp:alive\r\n'
                                   'SERVER: Linux/1.0 UPnP/1.1 unit-stand-in/1.0\r\nUSN: uuid:%s::%s\r\n\r\n'
                                   % (group, unit.address, unit.urn, unit.uuid, unit.urn)).encode(), (group, 1900))
            time.sleep(2)
    threading.Thread(target=announce, daemon=True).start()
    while True:
        data, source = listener.recvfrom(4096)
        target = ssdp_search_target(data)
        for unit in units.values():
            if unit.udp and target in ('ssdp:all', unit.urn):
                sender.sendto(ssdp_response(unit), source)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument('--unit', action='append', required=True)
    parser.add_argument('--user', action='append', default=[])
    parser.add_argument('--multicast', action='store_true')
    args = parser.parse_args()
    users = dict(((n, p), role) for n, p, role in (u.split(':') for u in args.user))
    certificate = make_certificate(args.unit)
    units = {}
    for spec in args.unit:
        unit = Unit(spec, users, certificate)
        unit.start()
        units[unit.address] = unit
    if args.multicast:
        threading.Thread(target=serve_multicast, args=(units,), daemon=True).start()
    print('ready', flush=True)
    for line in sys.stdin:
        words = line.split()
        if len(words) < 2 or words[1] not in units:
            continue
        unit = units[words[1]]
        if words[0] == 'busy':
            unit.busy = words[2:] == ['on']
        elif words[0] == 'away':
            unit.stop()
        elif words[0] == 'back':
            unit.start()
        elif words[0] == 'rename':
            unit.rename(' '.join(words[2:]))
        elif words[0] == 'nointerfaces':
            unit.drop_interfaces()
        print('done', flush=True)


if __name__ == '__main__':
    main()
