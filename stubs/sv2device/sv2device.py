#!/usr/bin/env python3
"""Stand-in for SV2 devices on USB (devices that can't be had here).

Each device appears as a HID device of vendor 6378 / product 29 under the roots that
UsbHid's DeviceDiscovery reads: SYSFS/hidrawN/device/uevent (HID_ID) and DEV/hidrawN, a link to
a pseudo-terminal standing in for the hidraw node. It answers the updater's protocol from its
own state: 64-byte reports, a zero report id, then "<sequence> <command>"; replies
"<sequence> OK [value]" or "<sequence> ERR [reason]".

Usage: sv2device.py --sysfs-root DIR --dev-root DIR --media-root DIR --state-dir DIR
           [--reboot-seconds N] --device serial=S,version=V,product=P[,hw=N][,usb=N]
           [,boot=/dev/mmcblk0p2][,pcb=X][,subsys=X][,remote=SERIAL:VERSION:PRODUCT:HW]
           [,corrupt=FILE][,stopboot=PARTITION] ...
corrupt=FILE spoils that file on the device's storage when an update starts (a bad copy);
stopboot=PARTITION is where "REBOOT STOP" brings it back (default /dev/mmcblk0p1).
Each device keeps STATE/<serial>/storage (its USB storage, bind-mounted on MEDIA/SV2-<serial>
when asked; needs root in a mount namespace of the run's own) and STATE/<serial>/logs.
Prints "ready" once the devices are there, and runs until killed.
"""
import argparse, hashlib, os, select, signal, subprocess, sys, threading, time, tty, zipfile
import xml.etree.ElementTree as ElementTree

REPORT = 64


class Device:
    def __init__(self, index, spec, args):
        fields = dict(item.split('=', 1) for item in spec.split(','))
        self.serial, self.version, self.product = fields['serial'], fields['version'], fields['product']
        self.hw, self.usb = fields.get('hw', '1'), fields.get('usb', '1')
        self.pcb, self.subsys = fields.get('pcb', '0000'), fields.get('subsys', '0000')
        self.normal_boot = self.boot = fields.get('boot', '/dev/mmcblk0p2')
        self.corrupt = fields.get('corrupt')
        self.stop_boot = fields.get('stopboot', '/dev/mmcblk0p1')
        self.remote = None
        if 'remote' in fields:
            serial, version, product, hw = fields['remote'].split(':')
            self.remote = {'SERIAL': serial, 'VERSION': version, 'PRODUCT': product, 'HWVERSION': hw, 'PCB': '0000', 'SUBSYS': '0000'}
        self.reboot_seconds = args.reboot_seconds
        self.rebooting_until = 0
        self.home = os.path.join(args.state_dir, self.serial)
        self.storage, self.logs = os.path.join(self.home, 'storage'), os.path.join(self.home, 'logs')
        os.makedirs(self.storage, exist_ok=True)
        os.makedirs(self.logs, exist_ok=True)
        self.label = 'SV2-' + self.serial
        self.mount_point = os.path.join(args.media_root, self.label)
        self.update = None
        self.master, self.slave = os.openpty()
        tty.setraw(self.slave)
        name = 'hidraw%d' % (100 + index)
        os.makedirs(os.path.join(args.sysfs_root, name, 'device'), exist_ok=True)
        with open(os.path.join(args.sysfs_root, name, 'device', 'uevent'), 'w') as uevent:
            uevent.write('DRIVER=hid-generic\nHID_ID=0003:000018EA:0000001D\nHID_NAME=SV2 %s\n' % self.serial)
        os.makedirs(args.dev_root, exist_ok=True)
        link = os.path.join(args.dev_root, name)
        if os.path.lexists(link):
            os.remove(link)
        os.symlink(os.ttyname(self.slave), link)
        self.pending = b''
        self.log('started, booted from ' + self.boot)

    def log(self, text):
        with open(os.path.join(self.logs, 'device.log'), 'a') as log:
            log.write('%s %s\n' % (time.strftime('%Y-%m-%d %H:%M:%S'), text))

    def receive(self):
        self.pending += os.read(self.master, REPORT)
        while len(self.pending) >= REPORT:
            report, self.pending = self.pending[:REPORT], self.pending[REPORT:]
            words = report[1:].rstrip(b'\0').decode('utf-8', 'replace').split(' ', 1)
            if len(words) == 2:
                status, value = self.answer(words[1])
                reply = ('%s %s %s' % (words[0], status, value)).strip().encode()[:REPORT - 1]
                os.write(self.master, b'\0' + reply + b'\0' * (REPORT - 1 - len(reply)))

    def answer(self, command):
        words = command.split(' ')
        if time.time() < self.rebooting_until:
            return ('OK', 'None') if words[0] == 'BOOTPATH' else ('ERR', 'REBOOTING')
        if self.rebooting_until:
            self.rebooting_until = 0
            self.log('booted from ' + self.boot)
        own = {'SERIAL': self.serial, 'VERSION': self.version, 'PRODUCT': self.product, 'HWVERSION': self.hw,
               'USBSERVICE': self.usb, 'PCB': self.pcb, 'SUBSYS': self.subsys}
        if words[0] == 'INFO' and len(words) == 2 and words[1] in own:
            return 'OK', own[words[1]]
        if words[0] == 'REMOTE' and len(words) == 2:
            return ('OK', self.remote[words[1]]) if self.remote and words[1] in self.remote else ('ERR', 'NOTFOUND')
        if words[0] == 'SETTIME' and len(words) > 2:
            self.log('time of %s set to %s' % (words[1], ' '.join(words[2:])))
            return 'OK', ''
        if words[0] == 'BOOTPATH':
            return 'OK', self.boot
        if words[0] == 'REBOOT':
            self.unmount()
            self.boot = self.stop_boot if words[1:] == ['STOP'] else self.normal_boot
            self.rebooting_until = time.time() + self.reboot_seconds
            self.update = None
            self.log('rebooting to ' + self.boot)
            return 'OK', ''
        if words[0] in ('LOCK', 'UNLOCK'):
            self.log(command.lower())
            return 'OK', ''
        if command == 'STORAGE MOUNT':
            if not os.path.ismount(self.mount_point):
                os.makedirs(self.mount_point, exist_ok=True)
                subprocess.run(['mount', '--bind', self.storage, self.mount_point], check=True)
            self.log('storage mounted')
            return 'OK', self.label
        if command == 'STORAGE LABEL':
            return 'OK', self.label
        if command == 'LOGS ZIP':
            with zipfile.ZipFile(os.path.join(self.storage, self.serial + '-logs.zip'), 'w') as archive:
                for name in sorted(os.listdir(self.logs)):
                    archive.write(os.path.join(self.logs, name), name)
            self.log('logs packed')
            return 'OK', ''
        if words[0] == 'UPDATE' and words[1:2] == ['START'] and len(words) > 2:
            self.update = {'state': 'RUNNING 0 Checking files'}
            if self.corrupt and os.path.exists(os.path.join(self.storage, self.corrupt)):
                with open(os.path.join(self.storage, self.corrupt), 'ab') as spoiled:
                    spoiled.write(b'!')
            threading.Thread(target=self.run_update, args=(words[2:],), daemon=True).start()
            return 'OK', ''
        if command == 'UPDATE STATUS':
            return ('OK', self.update['state']) if self.update else ('ERR', 'IDLE')
        return 'ERR', 'UNKNOWN'

    def unmount(self):
        if os.path.ismount(self.mount_point):
            subprocess.run(['umount', self.mount_point], check=True)

    def run_update(self, package_files):
        update = self.update
        try:
            primary, first, steps, products = None, None, [], []
            for package_file in package_files:
                root = ElementTree.parse(os.path.join(self.storage, package_file)).getroot()
                products += [e.text for e in root if e.tag.upper() == 'PRODUCTIDENTIFIER']
                for element in root:
                    # Tag names are read without regard to case, as the updater reads them.
                    component = dict((child.tag.upper(), child.text or '') for child in element)
                    if 'NAME' not in component or element.tag.upper() == 'SUPPORTFILE':
                        continue
                    wanted = component.get('VERSION', '')
                    first = first or wanted
                    if 'PRIMARYCOMPONENT' in component:
                        primary = wanted
                    file_name = component.get('FILE')
                    if not file_name:
                        continue
                    path = os.path.join(self.storage, file_name)
                    if not os.path.exists(path):
                        if '%' in wanted or wanted == self.version:
                            continue
                        raise ValueError('missing file ' + file_name)
                    data = open(path, 'rb').read()
                    expected = component.get('SHA256') or component.get('MD5')
                    digest = (hashlib.sha256 if component.get('SHA256') else hashlib.md5)(data).hexdigest()
                    if ('SIZE' in component and int(component['SIZE']) != len(data)) or (expected and expected.lower() != digest):
                        raise ValueError('altered file ' + file_name)
                    steps.append(component['NAME'])
            version = primary or first
            for index, step in enumerate(steps):
                update['state'] = 'RUNNING %d Writing %s' % (100 * index // len(steps), step)
                self.log('writing ' + step)
                time.sleep(0.3)
            self.version = version
            done = 'DONE ' + version
            if self.remote and self.remote['PRODUCT'] in products and self.remote['VERSION'] != version:
                self.remote['VERSION'] = version
                done += ' %s %s' % (self.remote['SERIAL'], version)
            self.log('updated to ' + version)
            update['state'] = done
        except (OSError, ValueError, TypeError, ElementTree.ParseError) as error:
            self.log('update failed: %s' % error)
            update['state'] = 'FAILED %s' % error


def main():
    parser = argparse.ArgumentParser()
    for root in ('--sysfs-root', '--dev-root', '--media-root', '--state-dir'):
        parser.add_argument(root, required=True)
    parser.add_argument('--reboot-seconds', type=float, default=3)
    parser.add_argument('--device', action='append', required=True)
    args = parser.parse_args()
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    devices = dict((d.master, d) for d in (Device(i, spec, args) for i, spec in enumerate(args.device)))
    print('ready', flush=True)
    try:
        while True:
            for master in select.select(list(devices), [], [], 1)[0]:
                devices[master].receive()
    finally:
        for device in devices.values():
            device.unmount()


if __name__ == '__main__':
    main()
