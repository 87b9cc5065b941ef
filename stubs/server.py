#!/usr/bin/env python3
# Stand-in for the outside world of the launcher: the game's download server (game-downloads.example),
# the Java runtime service (api.adoptium.net) and its download host (github.com). One proxy on
# 127.0.0.1 answers CONNECT host:443 for those three hosts, speaks TLS on that socket with a
# certificate signed by a local CA (made with openssl on first use, in stubs/ca, outside git) and
# serves each host from its own folder of SITE. At start it publishes a client jar with its
# launcher.txt, and a JRE zip holding the stand-in java.exe (stubs/jvm/bin) with the service's answer.
# Usage: server.py PORT SITE
import hashlib, http.server, io, json, os, ssl, subprocess, sys, time, zipfile

HOSTS = ("game-downloads.example", "api.adoptium.net", "github.com")
HERE = os.path.dirname(os.path.abspath(__file__))
CA = os.path.join(HERE, "ca")


def certificate():
    os.makedirs(CA, exist_ok=True)
    key, crt = os.path.join(CA, "hosts.key"), os.path.join(CA, "hosts.crt")
    if not os.path.exists(crt):
        # Each CA gets its own name, since Mono's store keeps one trusted CA per name.
        def openssl(*args):
            subprocess.run(("openssl",) + args, cwd=CA, check=True, capture_output=True)
        openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", "ca.key", "-out", "ca.crt", "-days", "3650",
                "-subj", "/CN=TorteZa stand-in CA " + os.urandom(4).hex(), "-addext", "basicConstraints=critical,CA:TRUE",
                "-addext", "keyUsage=critical,keyCertSign,cRLSign")
        with open(os.path.join(CA, "hosts.ext"), "w") as ext:
            ext.write("subjectAltName=" + ",".join("DNS:" + h for h in HOSTS) + "\nextendedKeyUsage=serverAuth\n")
        openssl("req", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", "hosts.csr", "-subj", "/CN=" + HOSTS[0])
        openssl("x509", "-req", "-in", "hosts.csr", "-CA", "ca.crt", "-CAkey", "ca.key", "-CAcreateserial",
                "-days", "825", "-extfile", "hosts.ext", "-out", crt)
    return crt, key


def put(site, path, data):
    path = os.path.join(site, path)
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(data)


def zipped(entries):
    # Fixed entry dates keep the bytes, and so the checksums, the same from one start to the next.
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as z:
        for name, data in entries:
            z.writestr(zipfile.ZipInfo(name, (1980, 1, 1, 0, 0, 0)), data)
    return buffer.getvalue()


def publish(site):
    jar = zipped([("META-INF/MANIFEST.MF", b"Manifest-Version: 1.0\r\n\r\n"),
                  ("com/rhaven/Client.class", b"\xca\xfe\xba\xbe\x00\x00\x00\x37")])
    sha = hashlib.sha256(jar).hexdigest()
    name = "TorteZa-%s.jar" % sha[:12]
    put(site, "game-downloads.example/downloads/" + name, jar)
    put(site, "game-downloads.example/downloads/launcher.txt",
        ("jar=%s\nsha256=%s\nversion=%s\n" % (name, sha, time.strftime("%Y.%m.%d"))).encode())
    with open(os.path.join(HERE, "jvm", "bin", "java.exe"), "rb") as f:
        jre = zipped([("jdk-11.0.25_9-jre/bin/java.exe", f.read())])
    path = "adoptium/temurin11-binaries/releases/download/jdk-11.0.25_9/OpenJDK11U-jre_x64_windows_hotspot.zip"
    put(site, "github.com/" + path, jre)
    answer = [{"binary": {"package": {"checksum": hashlib.sha256(jre).hexdigest(), "link": "https://github.com/" + path}}}]
    put(site, "api.adoptium.net/v3/assets/latest/11/hotspot", json.dumps(answer).encode())


class Proxy(http.server.BaseHTTPRequestHandler):
    def do_CONNECT(self):
        host, _, port = self.path.partition(":")
        if host not in HOSTS or port != "443":
            self.send_error(403, "Only the launcher's hosts are served here")
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        self.close_connection = True
        try:
            tls = self.server.tls.wrap_socket(self.connection, server_side=True)
            http.server.SimpleHTTPRequestHandler(tls, self.client_address, self.server,
                                                 directory=os.path.join(self.server.site, host))
        except OSError as error:  # the launcher dropped the connection, as it does on an oversized body
            self.log_message("%s: %s", host, error)


def main():
    port, site = int(sys.argv[1]), os.path.abspath(sys.argv[2])
    crt, key = certificate()
    publish(site)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Proxy)
    server.site, server.tls = site, ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(crt, key)
    print("Serving %s for %s on 127.0.0.1:%d" % (site, ", ".join(HOSTS), port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
