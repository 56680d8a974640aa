#!/usr/bin/env python3
# A stand-in for the ASICs of the lab (the mining machines and their panel API under /api/v1). It
# is written from the calls VnishClient makes, not from any firmware: one process binds each
# device's address (port 80, or https_port with the lab certificate) and answers info, model,
# unlock, the token-guarded reads, the pool settings and the mining commands from the device's
# entry in the state file, which it reads again on every request and writes back on changes.
import argparse
import json
import os
import secrets
import ssl
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

LOCK = threading.Lock()
TOKENS = {}  # device address -> tokens handed out by unlock (kept in memory only)
STATE = ""
COMMANDS = ("mining/pause", "mining/resume", "mining/restart", "system/reboot", "locate-miner")


def load():
    # A tester's editor may be caught halfway through a save: the read is tried again briefly.
    for attempt in range(5):
        try:
            with open(STATE, encoding="utf-8") as source:
                return json.load(source)
        except (OSError, ValueError):
            if attempt == 4:
                raise
            time.sleep(0.05)


def save(devices):
    # Written beside the file and renamed, so a reader never sees half a file.
    temporary = STATE + ".tmp"
    with open(temporary, "w", encoding="utf-8") as target:
        json.dump(devices, target, indent=2, ensure_ascii=False)
        target.write("\n")
    os.replace(temporary, STATE)


def info(ip, device):
    return {
        "fw_name": device["firmware"], "fw_version": device["version"], "build_name": "",
        "install_type": "nand", "miner": device["model"], "model": device["model"],
        "platform": device["platform"], "algorithm": device["algorithm"], "hr_measure": device["unit"],
        "system": {"uptime": max(0, int(time.time() - device["booted_at"])),
                   "network_status": {"mac": device["mac"], "ip": ip, "dhcp": False}}}


def model(device):
    return {"full_name": "Antminer " + device["model"], "model": device["model"],
            "platform": device["platform"], "algorithm": device["algorithm"], "hr_measure": device["unit"]}


def summary(device):
    mining = device["state"] == "mining"
    fans = []
    for index, fan in enumerate(device.get("fans", [])):
        # A fan is a number (rpm) or an object with rpm and status, so a tester can fail one.
        entry = dict(fan) if isinstance(fan, dict) else {"rpm": fan, "status": "ok"}
        entry["id"] = index + 1
        fans.append(entry)
    chains = []
    for index, board in enumerate(device.get("boards", [])):
        chains.append({
            "id": index + 1, "hashrate_rt": board["hashrate"] if mining else 0,
            "temp_chip": board["chip_temp"], "temp_pcb": board["pcb_temp"], "hw_errors": board["hw_errors"],
            "status": {"state": board.get("status", device["state"])},
            "chip_statuses": {"red": 0, "orange": board["hw_errors"] // 5, "grey": 0}})
    pools = []
    for index, pool in enumerate(device["pools"]):
        if not pool.get("url"):
            continue
        working = mining and not pools
        pools.append({
            "id": index, "url": pool["url"], "user": pool["user"], "pool_type": "UserPool",
            "status": "working" if working else ("active" if mining else "offline"),
            "accepted": pool.get("accepted", 0), "rejected": pool.get("rejected", 0), "stale": pool.get("stale", 0),
            "ping": pool.get("ping", 0), "diff": pool.get("diff", "0"),
            "ls_time": time.strftime("%H:%M:%S") if working and pool.get("accepted") else ""})
    return {"miner": {
        "miner_type": "Antminer " + device["model"],
        "miner_status": {"miner_state": device["state"]},
        "hr_realtime": device["hashrate"] if mining else 0,
        "hr_average": device["average"] if mining else 0,
        "hr_measure": device["unit"],
        "power_consumption": device["power"] if mining else 0,
        "chip_temp": device["chip_temp"],
        "cooling": {"fan_num": len(fans), "fans": fans, "settings": {"mode": {"name": "auto"}}},
        "chains": chains, "pools": pools, "restart_count": device["restart_count"]}}


def panel(ip, devices):
    device = devices[ip]
    others = [key for key in devices if key != ip]
    other = others[0] if others else "10.77.0.11"
    port = devices.get(other, {}).get("https_port")
    link = "https://%s:%d/" % (other, port) if port else "http://%s/" % other
    return ("<!doctype html><html lang=\"pt-BR\"><head><meta charset=\"utf-8\"><title>Painel %s</title></head>"
            "<body><h1>Antminer %s</h1><p>Estado: %s · %s %s · chip %s °C</p>"
            "<p><a id=\"other\" href=\"%s\">Outra ASIC</a></p></body></html>") % (
        ip, device["model"], device["state"], device["hashrate"] if device["state"] == "mining" else 0,
        device["unit"], device["chip_temp"], link)


def command(device, name):
    if name == "mining/pause":
        device["state"] = "paused"
    elif name == "mining/resume":
        device["state"] = "mining"
    elif name == "mining/restart":
        device["restart_count"] += 1
        device["state"] = "mining"
    elif name == "system/reboot":
        device["booted_at"] = int(time.time())
        device["state"] = "mining"
        return {"success": True, "after": 0}
    else:
        device["led"] = not device.get("led", False)
        return {"is_enabled": device["led"]}
    return {"success": True}


def write_pools(device, posted):
    pools = ((posted or {}).get("miner") or {}).get("pools")
    if not isinstance(pools, list) or len(pools) > 3 or not all(
            isinstance(pool, dict) and all(isinstance(pool.get(key, ""), str) for key in ("url", "user", "pass"))
            for pool in pools):
        return False
    saved = []
    for index, pool in enumerate(pools):
        old = device["pools"][index] if index < len(device["pools"]) else {}
        entry = {"url": pool.get("url", ""), "user": pool.get("user", ""), "pass": pool.get("pass", "")}
        if entry["url"] and entry["url"] == old.get("url") and entry["user"] == old.get("user"):
            # The same pool and worker keep their counters; a new one starts from zero.
            entry.update({key: old[key] for key in ("accepted", "rejected", "stale", "ping", "diff") if key in old})
        elif entry["url"]:
            entry.update({"accepted": 0, "rejected": 0, "stale": 0, "ping": 0, "diff": "0"})
        saved.append(entry)
    device["pools"] = saved
    return True


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, code, body, kind="application/json"):
        data = (json.dumps(body, ensure_ascii=False) if kind == "application/json" else body).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def authorized(self, ip):
        header = self.headers.get("Authorization", "").strip()
        token = header[7:].strip() if header.lower().startswith("bearer ") else header
        return token in TOKENS.get(ip, set())

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def route(self, method):
        ip = self.server.server_address[0]
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length > 0 else b""
        try:
            body = json.loads(raw.decode("utf-8")) if raw else None
        except ValueError:
            return self.reply(400, {"err": "invalid json"})
        path = self.path.split("?")[0]
        with LOCK:
            devices = load()
            device = devices.get(ip)
            if device is None:
                return self.reply(404, {"err": "unknown device"})
            if path == "/" and method == "GET":
                return self.reply(200, panel(ip, devices), "text/html")
            if not path.startswith("/api/v1/"):
                return self.reply(404, {"err": "not found"})
            name = path[len("/api/v1/"):]
            reads = {"info": lambda: info(ip, device), "model": lambda: model(device),
                     "summary": lambda: summary(device), "settings": lambda: {"miner": {"pools": [
                         {key: pool.get(key, "") for key in ("url", "user", "pass")} for pool in device["pools"]]}},
                     "status": lambda: {"miner_state": device["state"],
                                        "description": device.get("failure_description", ""),
                                        "failure_code": device.get("failure_code")},
                     "perf-summary": lambda: {"current_preset": device["profile"]}}
            if name == "unlock":
                if method != "POST" or not isinstance(body, dict) or not isinstance(body.get("pw"), str):
                    return self.reply(400, {"err": "pw required"})
                if body["pw"] != device["password"]:
                    return self.reply(401, {"err": "wrong password"})
                token = secrets.token_hex(16)
                TOKENS.setdefault(ip, set()).add(token)
                return self.reply(200, {"token": token})
            if name not in reads and name not in COMMANDS:
                return self.reply(404, {"err": "not found"})
            if name == "perf-summary" and not device.get("profile"):
                return self.reply(404, {"err": "not supported"})
            anonymous = name in ("info", "model") or (name == "summary" and device.get("anonymous_summary"))
            if not anonymous and not self.authorized(ip):
                return self.reply(401, {"err": "unauthorized"})
            if name in COMMANDS:
                if method != "POST":
                    return self.reply(405, {"err": "method not allowed"})
                answer = command(device, name)
                save(devices)
                return self.reply(200, answer)
            if method == "POST":
                if name != "settings":
                    return self.reply(405, {"err": "method not allowed"})
                if not write_pools(device, body):
                    return self.reply(400, {"err": "invalid pools"})
                save(devices)
                return self.reply(200, {"success": True, "restart_required": False})
            return self.reply(200, reads[name]())

    def log_message(self, text, *args):
        sys.stderr.write("%s %s\n" % (self.server.server_address[0], text % args))


def main():
    global STATE
    parser = argparse.ArgumentParser(description="ASIC stand-in for the lab")
    parser.add_argument("--state", required=True)
    parser.add_argument("--cert", required=True)
    parser.add_argument("--key", required=True)
    options = parser.parse_args()
    STATE = os.path.abspath(options.state)
    servers = []
    for ip, device in load().items():
        port = device.get("https_port")
        server = ThreadingHTTPServer((ip, port or 80), Handler)
        server.daemon_threads = True
        if port:
            context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
            context.load_cert_chain(options.cert, options.key)
            # The handshake runs in the request's thread, so a slow client cannot stall accept().
            server.socket = context.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
        servers.append(server)
    for server in servers:
        threading.Thread(target=server.serve_forever, daemon=True).start()
    threading.Event().wait()


if __name__ == "__main__":
    main()
