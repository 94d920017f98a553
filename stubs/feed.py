#!/usr/bin/env python3
"""Stand-in for the real release feed and its signing service, for this machine only.

  feed.py publish FEED NUMBER FORMAT EXE [PCK]  lay out releases/NUMBER/ and a signed latest.manifest
  feed.py sign                                 sign the manifest text on stdin; print the envelope
  feed.py serve FEED PORT                      serve FEED over HTTPS on localhost:PORT
  feed.py configure CONFIG PORT                write Feed, PublicKey, HttpsPin, GameHost, GameCertificate

The signing key and the self-signed localhost certificate are made once in stubs/.state/.
FORMAT is V1, V2 or V3, as the launcher's Updater.Parse reads them."""
import base64, datetime, hashlib, http.server, os, shutil, ssl, sys
import xml.etree.ElementTree as ET
from cryptography import x509
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import padding, rsa
from cryptography.x509.oid import NameOID

STATE = os.path.join(os.path.dirname(os.path.abspath(__file__)), ".state")
HEADERS = {"V1": ("FEMUR-WINDOWS-X64-V1", "Femur"), "V2": ("FEMUR-WINDOWS-X64-V2", "Femur"),
           "V3": ("STERNUM-WINDOWS-X64-V3", "Sternum")}


def key(name):
    path = os.path.join(STATE, name + ".pem")
    if not os.path.exists(path):
        os.makedirs(STATE, exist_ok=True)
        k = rsa.generate_private_key(public_exponent=65537, key_size=2048)
        with open(path, "wb") as f:
            f.write(k.private_bytes(serialization.Encoding.PEM, serialization.PrivateFormat.PKCS8,
                                    serialization.NoEncryption()))
    with open(path, "rb") as f:
        return serialization.load_pem_private_key(f.read(), None)


def certificate():
    path = os.path.join(STATE, "localhost.crt")
    if not os.path.exists(path):
        k, name = key("tls"), x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, "localhost")])
        now = datetime.datetime.now(datetime.timezone.utc)
        cert = (x509.CertificateBuilder().subject_name(name).issuer_name(name).public_key(k.public_key())
                .serial_number(x509.random_serial_number()).not_valid_before(now - datetime.timedelta(days=1))
                .not_valid_after(now + datetime.timedelta(days=3650))
                .add_extension(x509.SubjectAlternativeName([x509.DNSName("localhost")]), False)
                .sign(k, hashes.SHA256()))
        with open(path, "wb") as f:
            f.write(cert.public_bytes(serialization.Encoding.PEM))
    with open(path, "rb") as f:
        return x509.load_pem_x509_certificate(f.read())


def sign(manifest):
    signature = key("signing").sign(manifest, padding.PKCS1v15(), hashes.SHA256())
    return base64.b64encode(manifest) + b"\n" + base64.b64encode(signature) + b"\n"


def publish(feed, number, form, exe, pck=None):
    header, base = HEADERS[form]
    folder = os.path.join(feed, "releases", number)
    os.makedirs(folder, exist_ok=True)
    lines = [header, number]
    for source, ext in ((exe, ".exe"), (pck, ".pck")) if form != "V1" else ((exe, ".exe"),):
        shutil.copyfile(source, os.path.join(folder, base + ext))
        with open(source, "rb") as f:
            data = f.read()
        lines += [str(len(data)), hashlib.sha256(data).hexdigest()]
    with open(os.path.join(feed, "latest.manifest"), "wb") as f:
        f.write(sign("\n".join(lines).encode()))


def serve(feed, port):
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    certificate()
    context.load_cert_chain(os.path.join(STATE, "localhost.crt"), os.path.join(STATE, "tls.pem"))
    handler = lambda *a: http.server.SimpleHTTPRequestHandler(*a, directory=feed)
    server = http.server.ThreadingHTTPServer(("localhost", int(port)), handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


def configure(config, port):
    numbers = key("signing").public_key().public_numbers()
    b64 = lambda n: base64.b64encode(n.to_bytes((n.bit_length() + 7) // 8, "big")).decode()
    der = certificate().public_bytes(serialization.Encoding.DER)
    values = {"Feed": "https://localhost:%s/" % port, "HttpsPin": hashlib.sha256(der).hexdigest(),
              "PublicKey": "<RSAKeyValue><Modulus>%s</Modulus><Exponent>%s</Exponent></RSAKeyValue>"
                           % (b64(numbers.n), b64(numbers.e)),
              "GameHost": "localhost", "GameCertificate": base64.b64encode(der).decode()}
    tree = ET.parse(config)
    for add in tree.getroot().find("appSettings"):
        add.set("value", values[add.get("key")])
    tree.write(config, encoding="utf-8", xml_declaration=True)


if __name__ == "__main__":
    command, args = sys.argv[1], sys.argv[2:]
    if command == "sign":
        sys.stdout.buffer.write(sign(sys.stdin.buffer.read()))
    else:
        {"publish": publish, "serve": serve, "configure": configure}[command](*args)
