#!/usr/bin/env python3
# Stand-in for the public services and the update feed (mempool.space, api.mercadobitcoin.net,
# coin-spectrum.com, pool.kryptex.com and rallevans.example), run by the lab on its own address.
# The Host header tells the services apart. Every answer is made from the data file, read again on
# each request, with the timestamps of the moment of the request, because the program refuses
# stale quotes. The update manifest publishes the data file's version for the build placed in the
# feed folder, with the SHA-256 of that file.
import argparse
import datetime
import hashlib
import json
import os
import ssl
import time
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

OPTIONS = None


def now_iso(now):
    return datetime.datetime.fromtimestamp(now, datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")


def mempool(data, path, query, now):
    source = data["mempool"]
    if path == "/api/v1/prices":
        return dict(source["prices"], time=int(now))
    if path == "/api/v1/blocks":
        # Fifteen blocks ten minutes apart, the tip at the last ten-minute mark, so the answer
        # stays the same between two marks as a real chain's would.
        tip = int(now) - int(now) % 600
        height = int(source["tipHeight"])
        return [{"id": hashlib.sha256(str(height - i).encode()).hexdigest(), "height": height - i,
                 "timestamp": tip - 600 * i, "difficulty": source["difficulty"], "tx_count": 3000,
                 "extras": {"reward": source["blockReward"]}} for i in range(15)]
    return None


def mercadobitcoin(data, path, query, now):
    if path != "/api/v4/tickers":
        return None
    tickers = []
    for pair in ",".join(query.get("symbols", [])).split(","):
        last = data["mercadobitcoin"].get(pair)
        if last is None:
            return 400, {"code": "INVALID_SYMBOL", "message": "unknown symbol " + pair}
        text = "%.8f" % last
        tickers.append({"pair": pair, "last": text, "buy": text, "sell": text, "open": text,
                        "high": text, "low": text, "vol": "1.0", "date": int(now)})
    return tickers


def coinspectrum(data, path, query, now):
    source = data["coinSpectrum"]
    stamp = {"api": "coin-spectrum", "generated_at": now_iso(now)}
    if path == "/api/v1/mining.json":
        return dict(stamp, endpoint="mining", coins=source["coins"])
    if path == "/api/v1/global.json":
        return dict(stamp, endpoint="global", fx=source["fx"])
    return None


def kryptex(data, path, query, now):
    parts = path.split("/")
    # /{coin}/api/v3/miner/workers/{account}, /{coin}/api/v1/miner/balance/{account} and
    # /{coin}/api/v1/miner/payouts/{account}/stats
    if len(parts) < 7 or parts[2] != "api" or parts[4] != "miner":
        return None
    coin, route = parts[1], tuple(parts[3:4] + parts[5:6]) + tuple(parts[7:])
    account = data["kryptex"].get(coin, {}).get(urllib.parse.unquote(parts[6]))
    if route not in (("v3", "workers"), ("v1", "balance"), ("v1", "payouts", "stats")) or account is None:
        return None
    if route[1] == "workers":
        rows = [{"worker": w["worker"], "scheme": w["scheme"], "hashrate": w["hashrate"], "shares": w["shares"],
                 "last_share": int(now) - int(w.get("lastShareSecondsAgo", 0))} for w in account["workers"]]
        return {"count": len(rows), "results": rows}
    if route[1] == "balance":
        return account["balance"]
    return {"paid": account["paid"]}


def feed(data, path, query, now):
    exe = os.path.join(OPTIONS.feed, "RalleVan.exe")
    if path == "/toolkit/update.json":
        digest = ""
        if os.path.isfile(exe):
            with open(exe, "rb") as build:
                digest = hashlib.sha256(build.read()).hexdigest()
        return {"version": data["update"]["version"], "url": "https://rallevans.example/toolkit/RalleVan.exe",
                "sha256": digest}
    if path == "/toolkit/RalleVan.exe" and os.path.isfile(exe):
        with open(exe, "rb") as build:
            return build.read()
    return None


SERVICES = {"mempool.space": mempool, "api.mercadobitcoin.net": mercadobitcoin,
            "coin-spectrum.com": coinspectrum, "pool.kryptex.com": kryptex, "rallevans.example": feed}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    timeout = 30

    def do_GET(self):
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        url = urllib.parse.urlsplit(self.path)
        status, body = 404, {"error": "not found"}
        service = SERVICES.get(host)
        if service is not None:
            try:
                with open(OPTIONS.data, encoding="utf-8") as source:
                    data = json.load(source)
                answer = service(data, url.path, urllib.parse.parse_qs(url.query), time.time())
            except (OSError, ValueError, KeyError, TypeError) as error:
                answer = 500, {"error": "data file: %s" % error}
            if isinstance(answer, tuple):
                status, body = answer
            elif answer is not None:
                status, body = 200, answer
        if isinstance(body, bytes):
            kind = "application/octet-stream"
        else:
            kind, body = "application/json; charset=utf-8", json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Cache-Control", "no-store")
        self.end_headers()
        self.wfile.write(body)


class TlsServer(ThreadingHTTPServer):
    daemon_threads = True
    context = None

    def finish_request(self, request, client_address):
        # The handshake runs in the connection's own thread, so a client that stalls in it holds
        # up no one else.
        request.settimeout(Handler.timeout)
        with self.context.wrap_socket(request, server_side=True) as tls:
            super().finish_request(tls, client_address)


def main():
    global OPTIONS
    parser = argparse.ArgumentParser()
    for name in ("--bind", "--cert", "--key", "--data", "--feed"):
        parser.add_argument(name, required=True)
    parser.add_argument("--port", type=int, default=443)
    OPTIONS = parser.parse_args()
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(OPTIONS.cert, OPTIONS.key)
    TlsServer.context = context
    TlsServer((OPTIONS.bind, OPTIONS.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
