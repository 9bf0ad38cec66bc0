#!/usr/bin/env python3
"""Stand-in for the share server's SFTP subsystem (the real share server can't be had).

sshd runs this program as the "sftp" subsystem. Ordinary SFTP packets go on to OpenSSH's own
sftp-server; this program answers the two extended requests that the program sends beyond them:
  site@enterprisedt.com  an admin command line (name and arguments), answered with the reply text
                         (JSON-RPC for the share commands, raw text for ENCRYPTENABLED, ENCRYPTED
                         and xcrc);
  crc@enterprisedt.com   the CRC-32 of a part of a file, computed from the file on disk.
The share index is kept in index.json in the share directory (the first argument, else ~/shares)
beside the shared files; sizes and dates come from the files themselves. The requests it answers
are logged to the file named by the second argument, if given.
"""
import datetime, fcntl, hashlib, json, os, secrets, struct, subprocess, sys, threading, urllib.parse, zlib

SITE, CRC = 'site@enterprisedt.com', 'crc@enterprisedt.com'
SHARE_DIR = os.path.join(sys.argv[1] if len(sys.argv) > 1 else os.path.expanduser('~/shares'), '')
INDEX = SHARE_DIR + 'index.json'
LOG = sys.argv[2] if len(sys.argv) > 2 else None
DATE = '%Y-%m-%d %H:%M:%S'
FXP_STATUS, FXP_EXTENDED, FXP_EXTENDED_REPLY = 101, 200, 201
FX_NO_SUCH_FILE, FX_FAILURE, FX_OP_UNSUPPORTED = 2, 4, 8


class ApiError(Exception):
    def __init__(self, code, message):
        Exception.__init__(self, message)
        self.code = code


def now():
    return datetime.datetime.utcnow().replace(microsecond=0)


def log(text):
    if LOG:
        with open(LOG, 'a') as f:
            f.write('%s %s\n' % (now().strftime(DATE), text))


def split_command(line):
    """Splits the command line into words: "..." groups words with spaces, \\\\ is one \\."""
    words, word, quoted, i = [], None, False, 0
    while i < len(line):
        c = line[i]
        if c == '\\' and line[i + 1:i + 2] == '\\':
            word, i = (word or '') + '\\', i + 2
            continue
        if c == '"':
            quoted, word = not quoted, word or ''
        elif c == ' ' and not quoted:
            if word is not None:
                words.append(word)
            word = None
        else:
            word = (word or '') + c
        i += 1
    if word is not None:
        words.append(word)
    return words


def crc_of(path, offset=0, length=-1):
    crc = 0
    with open(path, 'rb') as f:
        f.seek(offset)
        left = length if length >= 0 else None
        while left is None or left > 0:
            data = f.read(65536 if left is None else min(65536, left))
            if not data:
                break
            crc = zlib.crc32(data, crc)
            if left is not None:
                left -= len(data)
    return crc & 0xFFFFFFFF


class Index:
    """The share index, read and written under a lock shared by all sessions."""

    def __enter__(self):
        os.makedirs(SHARE_DIR, exist_ok=True)
        self.lock = open(SHARE_DIR + '.index.lock', 'w')
        fcntl.flock(self.lock, fcntl.LOCK_EX)
        try:
            with open(INDEX) as f:
                self.data = json.load(f)
        except FileNotFoundError:
            self.data = {'nextId': 1, 'files': {}}
        except ValueError:
            raise ApiError(104, 'Share index corrupt')
        self.scan()
        return self

    def __exit__(self, *exc):
        if exc[0] is None:
            with open(INDEX + '.tmp', 'w') as f:
                json.dump(self.data, f, indent=1)
            os.replace(INDEX + '.tmp', INDEX)
        self.lock.close()

    def scan(self):
        """Files put into the share directory on the server side become stored files."""
        removed = [n for n in self.data.get('removed', []) if os.path.isfile(SHARE_DIR + n)]
        self.data['removed'] = removed
        for name in sorted(os.listdir(SHARE_DIR)):
            if name.lower() != 'index.json' and not name.startswith('.') and name not in removed \
                    and os.path.isfile(SHARE_DIR + name) and name not in self.data['files']:
                self.add(name, os.path.getsize(SHARE_DIR + name))

    def add(self, name, size):
        if name in self.data.get('removed', []):
            self.data['removed'].remove(name)
        entry = self.data['files'].get(name)
        stamp = now().strftime(DATE)
        if entry is None:
            entry = {'id': self.data['nextId'], 'created': stamp,
                     'sharePath': '/s/' + secrets.token_hex(6) + '/' + urllib.parse.quote(name),
                     'expiry': (now() + datetime.timedelta(days=30)).strftime(DATE),
                     'enabled': False, 'passwordHash': None}
            self.data['nextId'] += 1
            self.data['files'][name] = entry
        entry.update(modified=stamp, expectedSize=size)
        return entry

    def get(self, name):
        if name not in self.data['files']:
            raise ApiError(1001, 'File not found: ' + name)
        return self.data['files'][name]

    def describe(self, name):
        entry, path = self.data['files'][name], SHARE_DIR + name
        exists = os.path.isfile(path)
        mtime = datetime.datetime.utcfromtimestamp(int(os.path.getmtime(path))) if exists else None
        return {'id': entry['id'], 'filePath': name.replace('\\', '\\\\'), 'sharePath': entry['sharePath'],
                'expiryDateUTC': entry['expiry'], 'createdDateUTC': entry['created'],
                'modifiedDateUTC': entry['modified'],
                'fileModifiedDateUTC': (mtime or datetime.datetime.strptime(entry['created'], DATE)).strftime(DATE),
                'actualFileSize': os.path.getsize(path) if exists else -1,
                'expectedFileSize': entry['expectedSize'] if entry['expectedSize'] >= 0 else
                (os.path.getsize(path) if exists else 0),
                'shares': {'link': {'enabled': entry['enabled'], 'passwordHash': entry['passwordHash']}}}


def password_hash(password):
    return hashlib.sha256(password.encode('utf-8')).hexdigest() if password else None


def share_command(name, args):
    """Runs one share command; returns the JSON-RPC result."""
    if name == 'ShareApiVersion':
        if args and args[0] in ('1.1.0', '1.2.0'):
            return args[0]
        raise ApiError(101, 'Unsupported share API version')
    if name == 'GetServerTime':
        return now().strftime(DATE)
    if name == 'GetShareDirectoryPaths':
        return {'globalShareDirectoryPath': SHARE_DIR, 'userShareDirectoryPath': SHARE_DIR}
    with Index() as index:
        if name == 'ListShares':
            if args:
                index.get(args[0])
            return [index.describe(n) for n in (args[:1] or sorted(index.data['files']))]
        if name in ('StoreFile', 'AddFile', 'ShareFile'):
            size = int(args[-1]) if len(args) > 1 else -1
            entry = index.add(args[0], size)
            entry['enabled'] = name == 'ShareFile'
            entry['passwordHash'] = password_hash(args[1]) if name == 'ShareFile' and len(args) > 2 else None
            return entry['sharePath']
        if name == 'ChangeSharing':
            entry = index.get(args[0])
            entry['enabled'] = args[1] == 'True'
            if len(args) > 2:
                entry['expiry'] = datetime.datetime.strptime(args[2], DATE).strftime(DATE)
            if len(args) > 3 and args[3] == 'True':
                entry['passwordHash'] = password_hash(args[4] if len(args) > 4 else None)
            entry['modified'] = now().strftime(DATE)
            return index.describe(args[0])
        if name == 'RemoveFile':
            index.get(args[0])
            del index.data['files'][args[0]]
            # the client deletes the file next; until then the scan must not list it again
            index.data.setdefault('removed', []).append(args[0])
            return True
    raise ApiError(1000, 'Unknown command: ' + name)


def site(line):
    """Answers an admin command line; returns (reply text, None) or (None, (status, message))."""
    words = split_command(line)
    if not words:
        return None, (FX_FAILURE, 'No command')
    name, args = words[0], words[1:]
    try:
        if name == 'ENCRYPTENABLED':
            return 'false', None            # this server stores files as they come
        if name == 'ENCRYPTED':
            return ('false', None) if os.path.exists(args[0]) else (None, (FX_NO_SUCH_FILE, 'No such file'))
        if name == 'xcrc':
            offset = int(args[1]) if len(args) > 1 else 0
            length = int(args[2]) if len(args) > 2 else -1
            return str(crc_of(args[0], offset, length)), None
        return json.dumps({'result': share_command(name, args)}), None
    except ApiError as e:
        return json.dumps({'error': {'code': e.code, 'message': e.args[0]}}), None
    except FileNotFoundError as e:
        return None, (FX_NO_SUCH_FILE, str(e))
    except (IndexError, ValueError) as e:
        return None, (FX_FAILURE, 'Bad arguments: ' + str(e))


def sftp_string(data, pos):
    n = struct.unpack_from('>I', data, pos)[0]
    return data[pos + 4:pos + 4 + n], pos + 4 + n


def pack_string(b):
    return struct.pack('>I', len(b)) + b


def read_exact(stream, n):
    buf = b''
    while len(buf) < n:
        chunk = stream.read(n - len(buf))
        if not chunk:
            return None
        buf += chunk
    return buf


def main():
    server = next(p for p in ('/usr/lib/openssh/sftp-server', '/usr/lib/sftp-server') if os.path.exists(p))
    child = subprocess.Popen([server], stdin=subprocess.PIPE, stdout=subprocess.PIPE)
    out, lock = sys.stdout.buffer, threading.Lock()

    def send(packet):
        with lock:
            out.write(struct.pack('>I', len(packet)) + packet)
            out.flush()

    def relay():
        while True:
            head = read_exact(child.stdout, 4)
            body = head and read_exact(child.stdout, struct.unpack('>I', head)[0])
            if body is None:
                break
            send(body)

    relay_thread = threading.Thread(target=relay)
    relay_thread.start()
    stdin = sys.stdin.buffer
    while True:
        head = read_exact(stdin, 4)
        body = head and read_exact(stdin, struct.unpack('>I', head)[0])
        if body is None:
            break
        if body[0] == FXP_EXTENDED:
            req_id = struct.unpack_from('>I', body, 1)[0]
            request, pos = sftp_string(body, 5)
            status = None
            if request == SITE.encode():
                line, _ = sftp_string(body, pos)
                text, status = site(line.decode('utf-8'))
                log('site %s -> %s' % (line.decode('utf-8'), text if text is not None else status))
                if text is not None:
                    send(bytes([FXP_EXTENDED_REPLY]) + struct.pack('>I', req_id) + pack_string(text.encode('utf-8')))
            elif request == CRC.encode():
                path, pos = sftp_string(body, pos)
                offset, length = struct.unpack_from('>qi', body, pos)
                try:
                    crc = crc_of(path.decode('utf-8'), offset, length)
                    log('crc %s %d %d -> %d' % (path.decode('utf-8'), offset, length, crc))
                    send(bytes([FXP_EXTENDED_REPLY]) + struct.pack('>II', req_id, crc))
                except OSError as e:
                    status = (FX_NO_SUCH_FILE, str(e))
            else:
                child.stdin.write(head + body)
                child.stdin.flush()
                continue
            if status:
                send(bytes([FXP_STATUS]) + struct.pack('>II', req_id, status[0])
                     + pack_string(status[1].encode('utf-8')) + pack_string(b'en'))
            continue
        child.stdin.write(head + body)
        child.stdin.flush()
    child.stdin.close()
    relay_thread.join()
    child.wait()


if __name__ == '__main__':
    main()
