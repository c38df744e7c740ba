#!/usr/bin/python3
"""Fixed read-only Plesk inventory collector.

Run by cron as root every 15 minutes: /usr/bin/python3 -I <collector> <destination> <uid> <gid>.
Reads the Plesk domains and mailboxes with the same query and rules as the setup and writes
<destination>/var/plesk-inventory.json (mode 0600, owner uid:gid) through a temporary file and a
rename. Any failure exits non-zero and leaves the old file in place.
"""
import datetime
import json
import os
import re
import stat
import subprocess
import sys

QUERY = ("SELECT d.name,COALESCE(m.mail_name,'') FROM domains d LEFT JOIN mail m ON m.dom_id=d.id "
         "AND m.postbox='true' ORDER BY d.name,m.mail_name")
DOMAIN = re.compile(r"\A[a-zA-Z0-9](?:[a-zA-Z0-9.-]{0,251}[a-zA-Z0-9])?\Z")
ATOM = r"[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+"
LOCAL_PART = re.compile(r"\A" + ATOM + r"(?:\." + ATOM + r")*\Z")


def inventory():
    output = subprocess.run(["plesk", "db", "-N", "-B", "-e", QUERY], check=True, capture_output=True,
                            text=True, timeout=60, env={"PATH": "/usr/sbin:/usr/bin:/sbin:/bin", "LC_ALL": "C"}).stdout
    domains = {}
    for raw in output.split("\n"):
        if raw == "":
            continue
        fields = raw.rstrip("\r").split("\t")
        # Any unexpected row aborts the whole export, so a partial inventory is never written.
        if len(fields) != 2 or not DOMAIN.match(fields[0]):
            raise ValueError("unexpected row")
        mailboxes = domains.setdefault(fields[0].lower(), set())
        if fields[1] != "":
            if not LOCAL_PART.match(fields[1]):
                raise ValueError("unexpected mailbox")
            mailboxes.add((fields[1] + "@" + fields[0]).lower())
    return {
        "product": "lanvedor-mailguard-server",
        "schema": 1,
        "source": "Plesk collector",
        "checked_at": datetime.datetime.now(datetime.timezone.utc).isoformat(),
        "domains": [{"domain": name, "mailboxes": sorted(domains[name])} for name in sorted(domains)],
    }


def write(destination, uid, gid, data):
    # var is opened without following a link, and every later step works relative to it.
    directory = os.open(os.path.join(destination, "var"), os.O_RDONLY | os.O_DIRECTORY | os.O_NOFOLLOW)
    temporary = "plesk-inventory.json.%d.tmp" % os.getpid()
    try:
        try:
            if stat.S_ISLNK(os.stat("plesk-inventory.json", dir_fd=directory, follow_symlinks=False).st_mode):
                raise ValueError("symbolic link at the target")
        except FileNotFoundError:
            pass
        handle = os.open(temporary, os.O_WRONLY | os.O_CREAT | os.O_EXCL | os.O_NOFOLLOW, 0o600, dir_fd=directory)
        try:
            os.fchown(handle, uid, gid)
            os.fchmod(handle, 0o600)
            os.write(handle, json.dumps(data).encode("utf-8"))
            os.fsync(handle)
        finally:
            os.close(handle)
        os.rename(temporary, "plesk-inventory.json", src_dir_fd=directory, dst_dir_fd=directory)
    except BaseException:
        try:
            os.unlink(temporary, dir_fd=directory)
        except FileNotFoundError:
            pass
        raise
    finally:
        os.close(directory)


def main(arguments):
    if len(arguments) != 3 or not arguments[0].startswith("/"):
        print("usage: collector <destination> <uid> <gid>", file=sys.stderr)
        return 2
    try:
        write(arguments[0].rstrip("/"), int(arguments[1]), int(arguments[2]), inventory())
    except Exception as error:
        print("inventory collector: %s" % error, file=sys.stderr)
        return 1
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
