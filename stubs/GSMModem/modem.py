#!/usr/bin/env python3
# Stand-in for a GSM modem: answers the AT commands the SMS service and the configurator send, in
# PDU mode, on its standard input and output (socat joins them to a pty; see start-modem).
# Every answer comes from its state (PIN, SMS centre, echo, error mode, message memory) and the
# input. Sent PDUs are appended to the outbox file and a status report for each is stored.
import argparse, os, sys, time

ap = argparse.ArgumentParser()
ap.add_argument('--pin')
ap.add_argument('--inbox', help='file of SMS-DELIVER PDUs, one a line, put in the memory at start')
ap.add_argument('--outbox', default=os.devnull)
ap.add_argument('--manufacturer', default='SIMULATED')
ap.add_argument('--model', default='GSM MODEM')
ap.add_argument('--operator', default='23101')
ap.add_argument('--signal', type=int, default=20)
args = ap.parse_args()

state = {'echo': True, 'cmee': 0, 'locked': args.pin is not None, 'csca': None,
         'cops_format': 0, 'ref': 0}
memory = {}          # index -> [status, pdu]; status 0 unread, 1 read
if args.inbox and os.path.exists(args.inbox):
    for line in open(args.inbox):
        if line.strip():
            memory[len(memory) + 1] = [0, line.strip().upper()]


def out(text):
    os.write(1, text.encode('latin-1'))


def final(lines=(), error=None, cms=False):
    body = ''.join('\r\n%s\r\n' % l for l in lines)
    if error is None:
        out(body + '\r\nOK\r\n')
    elif state['cmee'] == 0:
        out(body + '\r\nERROR\r\n')
    else:
        out(body + '\r\n+%s ERROR: %d\r\n' % ('CMS' if cms else 'CME', error))


def semi_octets(digits):
    digits += 'F' * (len(digits) % 2)
    return ''.join(digits[i + 1] + digits[i] for i in range(0, len(digits), 2))


def timestamp():
    t = time.localtime()
    return semi_octets('%02d%02d%02d%02d%02d%02d00' % (t.tm_year % 100, t.tm_mon, t.tm_mday,
                                                       t.tm_hour, t.tm_min, t.tm_sec))


def tpdu_length(pdu):
    return len(pdu) // 2 - 1 - int(pdu[0:2], 16)


def submit(pdu, length):
    """Takes an SMS-SUBMIT: checks it, keeps it and stores the status report the network sends."""
    try:
        smsc = int(pdu[0:2], 16)
        pos = 2 + smsc * 2
        first = int(pdu[pos:pos + 2], 16)
        digits, toa = int(pdu[pos + 4:pos + 6], 16), pdu[pos + 6:pos + 8]
        address = pdu[pos + 8:pos + 8 + digits + digits % 2]
    except ValueError:
        return final(error=304, cms=True)
    if first & 3 != 1 or digits == 0 or length != tpdu_length(pdu) or len(address) != digits + digits % 2:
        return final(error=304, cms=True)
    state['ref'] = (state['ref'] + 1) % 256
    with open(args.outbox, 'a') as f:
        f.write(pdu + '\n')
    if first & 0x20:
        centre = (state['csca'] or '').lstrip('+')
        sca = semi_octets(centre)
        report = '%02X%s%s06%02X%02X%s%s%s%s00' % (
            len(sca) // 2 + 1, '91', sca, state['ref'], digits, toa, address,
            timestamp(), timestamp())
        memory[max(memory, default=0) + 1] = [0, report]
    final(['+CMGS: %d' % state['ref']])


def command(line):
    cmd = line.strip()
    up = cmd.upper()
    if state['echo']:
        out(line + '\r')
    if up == '':
        return
    if up in ('AT', 'ATZ', 'ATE0', 'ATE1') or up.startswith('AT+CMEE='):
        if up == 'ATZ':
            state.update(echo=True, cmee=0)
        elif up.startswith('ATE'):
            state['echo'] = up == 'ATE1'
        elif up.startswith('AT+CMEE='):
            state['cmee'] = int(up[8:] or 0)
        return final()
    if up == 'AT+CGMI':
        return final([args.manufacturer])
    if up == 'AT+CGMM':
        return final([args.model])
    if up == 'ATI':
        return final([args.manufacturer + ' ' + args.model])
    if up == 'AT+CSQ':
        return final(['+CSQ: %d,99' % args.signal])
    if up == 'AT+CPIN?':
        return final(['+CPIN: SIM PIN' if state['locked'] else '+CPIN: READY'])
    if up.startswith('AT+CPIN='):
        if not state['locked']:
            return final(error=3)
        if cmd[8:].strip('"') != args.pin:
            return final(error=16)
        state['locked'] = False
        return final()
    if state['locked'] and up.startswith(('AT+CSCA', 'AT+CMG', 'AT+COPS')):
        return final(error=11)
    if up == 'AT+CSCA?':
        if state['csca'] is None:
            return final(error=330, cms=True)
        return final(['+CSCA: "%s",%d' % (state['csca'], 145 if state['csca'].startswith('+') else 129)])
    if up.startswith('AT+CSCA='):
        state['csca'] = cmd[8:].split(',')[0].strip('"')
        return final()
    if up == 'AT+CMGF=0':
        return final()
    if up.startswith('AT+COPS='):
        state['cops_format'] = int(up.split(',')[1]) if ',' in up else 0
        return final()
    if up == 'AT+COPS?':
        return final(['+COPS: 0,%d,"%s"' % (state['cops_format'], args.operator)])
    if up == 'AT+CMGL=4':
        lines = []
        for index in sorted(memory):
            status, pdu = memory[index]
            lines.append('+CMGL: %d,%d,,%d\r\n%s' % (index, status, tpdu_length(pdu), pdu))
            memory[index][0] = 1
        return final(lines)
    if up.startswith('AT+CMGR=') or up.startswith('AT+CMGD='):
        index = int(up[8:]) if up[8:].isdigit() else -1
        if index not in memory:
            return final(error=321, cms=True)
        if up.startswith('AT+CMGD='):
            del memory[index]
            return final()
        status, pdu = memory[index]
        memory[index][0] = 1
        return final(['+CMGR: %d,,%d\r\n%s' % (status, tpdu_length(pdu), pdu)])
    if up.startswith('AT+CMGS='):
        return 'pdu'
    final(error=100)


buffer = ''
pdu_length = None
while True:
    data = os.read(0, 1024)
    if not data:
        break
    buffer += data.decode('latin-1')
    while True:
        if pdu_length is not None:
            for end in ('\x1a', '\x1b'):
                if end in buffer:
                    break
            else:
                break
            index = buffer.index(end)
            body, buffer = buffer[:index].strip(), buffer[index + 1:]
            length, pdu_length = pdu_length, None
            if end == '\x1a':
                submit(body.upper(), length)
            else:
                final()
            continue
        if '\r' not in buffer:
            break
        line, buffer = buffer.split('\r', 1)
        line = line.lstrip('\n')
        if command(line) == 'pdu':
            pdu_length = int(line.strip()[8:]) if line.strip()[8:].isdigit() else -1
            out('\r\n> ')
