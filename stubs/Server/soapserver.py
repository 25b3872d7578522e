#!/usr/bin/env python3
"""Stand-in for the primary server's two SOAP services: the system-update service
(talsario-systemupdate) and the CA service (talsario-ca-service).

It speaks the contract of the project's client proxies (SOAP 1.1, document/literal bare; the top
element in the service namespace, its fields in the type namespace), on 127.0.0.1 over HTTP and
HTTPS, and keeps what it is sent in its data folder:

  devices/<GUID>          line 1: the device's password; further lines: UIDs of updates assigned to it
  updates/<UID>.xml       an update as the service describes it (Name, Size, TargetType, RebootControl,
                          BaseVersion, Identifiers/Identifier, SystemUpdateCommand with Content), no namespaces
  zeus/<version>          the ZeUS MSI configuration of that version
  canceled-remints        lines "<update GUID> <REMINT_CANCEL_STARTED|REMINT_CANCEL_SUCCESS>"
  statuses/<GUID>/<UID>   written: one line per status sent, "status<TAB>message key<TAB>parameters"
  ca/                     written: CA key and certificate (ca.key, ca.cert), the HTTPS key and certificate,
                          tokens, op-status/<GUID>, csr/<GUID>.csr, certs/<GUID>/{current,future}.pem, remints
  server.log              written: one line per request

A SOAP request needs HTTP Basic authentication as a known device (user = device GUID, password as in
devices/<GUID>); without it the answer is 401. GET of any path answers 200, so a client can read the
server's certificate.

    python3 soapserver.py --data DIR [--http PORT] [--https PORT]

Port 0 (the default) takes a free port; the first line printed names the two base URLs.
"""
import argparse
import base64
import http.server
import os
import re
import secrets
import ssl
import subprocess
import threading
import xml.etree.ElementTree as ET
from xml.sax.saxutils import escape

SOAP_NS = "http://schemas.xmlsoap.org/soap/envelope/"
SU_NS = "http://www.novell.com/talsario/webservice/systemupdate"
SU_TYPES = "http://www.vendor.example/talsario/webservice/systemupdate"
CA_NS = "http://www.novell.com/talsario/caservice"
CA_TYPES = "http://www.vendor.example/talsario/caservice"
CA_ACTION = "http://www.novell.com/talsario/webservice/caservice/"

FAILED = "-1"
lock = threading.RLock()
data = None


class Refused(Exception):
    """A request the service does not carry out; answered as a SOAP fault."""


def path(*parts):
    return os.path.join(data, *parts)


def read_lines(file):
    try:
        with open(file) as f:
            return [l.strip() for l in f if l.strip()]
    except FileNotFoundError:
        return []


def append_line(file, line):
    os.makedirs(os.path.dirname(file), exist_ok=True)
    with open(file, "a") as f:
        f.write(line + "\n")


def openssl(*args, input=None):
    return subprocess.run(["openssl", *args], input=input, capture_output=True, check=True).stdout


def plain_name(name):
    """A GUID or UID that can name a file of the data folder."""
    return bool(name) and re.fullmatch(r"[0-9A-Za-z-]+", name) is not None


def device_known(guid):
    return plain_name(guid) and os.path.isfile(path("devices", guid))


def device_password(guid):
    lines = read_lines(path("devices", guid))
    return lines[0] if lines else ""


def known_device(guid):
    if not device_known(guid):
        raise Refused("Unknown device: %s" % guid)
    return guid


# ---- wire helpers -------------------------------------------------------------------------------

def field(request, ns, name):
    return request.findtext("{%s}%s" % (ns, name))


def flag(request, ns, name):
    return (field(request, ns, name) or "").strip().lower() in ("true", "1")


def fields(pairs):
    """Child elements in the type namespace (prefix t); None values are left out."""
    out = []
    for name, value in pairs:
        if value is None:
            continue
        if isinstance(value, bool):
            value = "true" if value else "false"
        out.append("<t:%s>%s</t:%s>" % (name, value if isinstance(value, Raw) else escape(str(value)), name))
    return "".join(out)


class Raw(str):
    """Markup that fields() takes as it is."""


def element(name, content):
    """A top element or array item in the service namespace (prefix s)."""
    return "<s:%s>%s</s:%s>" % (name, content, name)


# ---- system-update service ----------------------------------------------------------------------

def load_update(uid):
    if not plain_name(uid) or not os.path.isfile(path("updates", uid + ".xml")):
        return None
    return ET.parse(path("updates", uid + ".xml")).getroot()


def assigned_updates(device):
    return read_lines(path("devices", device))[1:] if device_known(device) else []


def status_file(device, uid):
    return path("statuses", device, uid)


def update_available(device, uid):
    kept = read_lines(status_file(device, uid)) if device else []
    return not kept or kept[-1].split("\t")[0] != "FINISHED"


def describe_update(uid, device):
    update = load_update(uid)
    if update is None:
        return ""
    identifiers = "".join("<t:Identifier>%s</t:Identifier>" % fields(
        (n, i.findtext(n)) for n in ("Type", "Name", "Version")) for i in update.iter("Identifier"))
    return element("AssignedSystemUpdate", fields([
        ("UpdateUID", uid), ("Name", update.findtext("Name")), ("Size", update.findtext("Size")),
        ("TargetType", update.findtext("TargetType")), ("UpdateAvailable", update_available(device, uid)),
        ("Identifiers", Raw(identifiers)), ("RebootControl", update.findtext("RebootControl")),
        ("BaseVersion", update.findtext("BaseVersion"))]))


def describe_commands(device, uid, location):
    if uid not in assigned_updates(device) or load_update(uid) is None:
        return ""
    out = []
    for command in load_update(uid).iter("SystemUpdateCommand"):
        if location is not None and (command.findtext("CommandLocation") or "").lower() != location.lower():
            continue
        contents = "".join("<t:Content>%s</t:Content>" % fields(
            [(n, c.findtext(n)) for n in ("ContentUID", "Name", "DestinationLocation")] +
            [("AlternateLocation", a.text or "") for a in c.iter("AlternateLocation")]) for c in command.iter("Content"))
        out.append(element("SystemUpdateCommand", fields(
            (n, command.findtext(n)) for n in ("CommandUID", "Command", "CommandOptions", "Type", "Arch", "TargetType",
                                               "CommandLocation")) + contents))
    return "".join(out)


def ping(request):
    return element("PingResponse", escape(request.text or ""))


def set_device_update_status(request):
    device = field(request, SU_TYPES, "DeviceUID")
    uid = field(request, SU_TYPES, "UpdateUID")
    status = field(request, SU_TYPES, "Status")
    if not device_known(device) or not plain_name(uid) or not status:
        result = FAILED
    else:
        append_line(status_file(device, uid), "\t".join(
            [status, field(request, SU_TYPES, "StatusMessageKey") or "", field(request, SU_TYPES, "StatusMessageParams") or ""]))
        result = "0"
    return element("DeviceUpdateStatusResponse", fields([("Result", result)]))


def get_assigned_system_updates(request):
    device = known_device(field(request, SU_TYPES, "DeviceID"))
    return element("AssignedSystemUpdatesResponse", "".join(describe_update(u, device) for u in assigned_updates(device)))


def reset_assigned_system_updates(request):
    device = known_device(field(request, SU_TYPES, "DeviceID"))
    if flag(request, SU_TYPES, "ResetUpdates"):
        for uid in assigned_updates(device):
            if os.path.exists(status_file(device, uid)):
                os.remove(status_file(device, uid))
    return element("AssignedSystemUpdatesResponse", "".join(describe_update(u, device) for u in assigned_updates(device)))


def get_system_updates(request):
    uid = field(request, SU_TYPES, "UpdateUID")
    device = field(request, SU_TYPES, "DeviceID")
    if not uid:
        uids = sorted(f[:-4] for f in os.listdir(path("updates")) if f.endswith(".xml")) if os.path.isdir(path("updates")) else []
    else:
        uids = [uid]
    return element("AssignedSystemUpdatesResponse", "".join(describe_update(u, device) for u in uids))


def get_all_assigned_system_update_commands(request):
    device = known_device(field(request, SU_TYPES, "DeviceUID"))
    return element("AllAssignedSystemUpdateCommandsResponse",
                   describe_commands(device, field(request, SU_TYPES, "UpdateUID"), None))


def get_assigned_system_update_commands(request):
    device = known_device(field(request, SU_TYPES, "DeviceUID"))
    return element("AssignedSystemUpdateCommandsResponse", describe_commands(
        device, field(request, SU_TYPES, "UpdateUID"), field(request, SU_TYPES, "CommandLocation") or ""))


def version_key(version):
    return [int(p) if p.isdigit() else 0 for p in re.split(r"[.-]", version)]


def get_current_zeus_config(request):
    known_device(field(request, SU_TYPES, "DeviceUID"))
    current = field(request, SU_TYPES, "CurrentZeUSVersion") or "0"
    versions = sorted(os.listdir(path("zeus")), key=version_key) if os.path.isdir(path("zeus")) else []
    config = None
    if versions and version_key(versions[-1]) > version_key(current):
        with open(path("zeus", versions[-1])) as f:
            config = f.read()
    return element("getCurrentZeUSConfigResponse", fields([("ZeUSMSIConfig", config)]))


# ---- CA service ---------------------------------------------------------------------------------

def ca_file(*parts):
    return path("ca", *parts)


def make_ca():
    """The CA key and certificate, and the HTTPS key and certificate it signs for 127.0.0.1."""
    os.makedirs(ca_file(), exist_ok=True)
    if not os.path.isfile(ca_file("ca.cert")):
        openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", ca_file("ca.key"), "-out", ca_file("ca.cert"),
                "-days", "3650", "-subj", "/CN=Stand-in CA/O=Talsario", "-addext", "basicConstraints=critical,CA:TRUE",
                "-addext", "keyUsage=critical,keyCertSign,cRLSign")
    if not os.path.isfile(ca_file("https.cert")):
        csr = openssl("req", "-newkey", "rsa:2048", "-nodes", "-keyout", ca_file("https.key"), "-subj", "/CN=127.0.0.1/O=Talsario",
                      "-addext", "subjectAltName=IP:127.0.0.1,DNS:localhost", "-outform", "DER")
        with open(ca_file("https.cert"), "w") as f:
            f.write(ca_chain(csr))


def sign(csr_der):
    """The certificate (PEM) the CA issues for a request (DER); Refused when it is not a valid request."""
    try:
        openssl("req", "-inform", "DER", "-verify", "-noout", input=csr_der)
        return openssl("x509", "-req", "-inform", "DER", "-CA", ca_file("ca.cert"), "-CAkey", ca_file("ca.key"), "-CAserial",
                       ca_file("serial"), "-CAcreateserial", "-days", "730", "-copy_extensions", "copy", input=csr_der)
    except subprocess.CalledProcessError:
        raise Refused("Not a valid certificate signing request")


def pem_blocks(pem):
    return re.findall(r"-----BEGIN CERTIFICATE-----.*?-----END CERTIFICATE-----\n?", pem, re.S)


def certificates(pem):
    return "".join("<t:Certificates>%s</t:Certificates>" % fields(
        [("CertificateData", base64.b64encode(ssl.PEM_cert_to_DER_cert(b)).decode())]) for b in pem_blocks(pem))


def keep_chain(device, which, pem):
    os.makedirs(ca_file("certs", device), exist_ok=True)
    with open(ca_file("certs", device, which + ".pem"), "w") as f:
        f.write(pem)


def read_chain(device, which):
    try:
        with open(ca_file("certs", device, which + ".pem")) as f:
            return f.read()
    except FileNotFoundError:
        return ""


def csr_data(request):
    csr = request.find("{%s}CSR" % CA_TYPES)
    text = csr.findtext("{%s}CSRData" % CA_TYPES) if csr is not None else None
    return base64.b64decode(text or "")


def requester(request):
    """The device a request speaks for: its deviceGUID, or the device its token was issued to (the
    token is used up). None for an unknown device or token."""
    guid = field(request, CA_TYPES, "deviceGUID")
    if guid is not None:
        return guid if device_known(guid) else None
    token = field(request, CA_TYPES, "authToken")
    tokens = read_lines(ca_file("tokens"))
    for line in tokens:
        if line.split()[0] == token:
            tokens.remove(line)
            with open(ca_file("tokens"), "w") as f:
                f.write("".join(l + "\n" for l in tokens))
            return line.split()[1]
    return None


def ca_chain(csr_der):
    """The certificate issued for a request followed by the CA's own."""
    with open(ca_file("ca.cert")) as f:
        return sign(csr_der).decode() + f.read()


def issue_chain(device, csr_der):
    pem = ca_chain(csr_der)
    keep_chain(device, "future", pem)
    return pem


def canceled_remints():
    return [line.split() for line in read_lines(path("canceled-remints")) if len(line.split()) == 2]


def issue_token(request):
    device = known_device(field(request, CA_TYPES, "deviceGUID"))
    token = secrets.token_hex(16)
    append_line(ca_file("tokens"), token + " " + device)
    return element("IssueTokenResponse", fields([("authToken", token)]))


def sign_certificate(request):
    device = requester(request)
    if device is None:
        return element("SignCertificateResponse", fields([("result", FAILED)]))
    return element("SignCertificateResponse", fields([("result", 0)]) + certificates(issue_chain(device, csr_data(request))))


def remint_certificate(request):
    device = requester(request)
    su_guid = field(request, CA_TYPES, "remintSUGuid") or ""
    if device is None or any(guid.lower() == su_guid.lower() for guid, _ in canceled_remints()):
        return element("RemintCertificateResponse", fields([("result", FAILED)]))
    pem = issue_chain(device, csr_data(request))
    append_line(ca_file("remints"), " ".join([su_guid or "-", device, "primary" if flag(request, CA_TYPES, "isPrimary") else "-",
                                              field(request, CA_TYPES, "caServerGUID") or "-"]))
    return element("RemintCertificateResponse", fields([("result", 0)]) + certificates(pem))


def issue_certificate(request):
    device = known_device(field(request, CA_TYPES, "deviceGUID"))
    pem = ca_chain(csr_data(request))
    keep_chain(device, "current", pem)
    return element("IssueCertificateResponse", fields([("result", 0)]) + certificates(pem))


def import_csr(request):
    device = requester(request)
    csr = csr_data(request)
    try:
        openssl("req", "-inform", "DER", "-verify", "-noout", input=csr)
    except subprocess.CalledProcessError:
        device = None
    if device is None:
        return element("ImportCSRResponse", fields([("result", FAILED)]))
    os.makedirs(ca_file("csr"), exist_ok=True)
    with open(ca_file("csr", device + ".csr"), "wb") as f:
        f.write(csr)
    return element("ImportCSRResponse", fields([("result", 3)]))


def import_certificate(request):
    device = known_device(field(request, CA_TYPES, "deviceGUID"))
    certs = request.find("{%s}Certificates" % CA_TYPES)
    der = base64.b64decode((certs.findtext("{%s}CertificateData" % CA_TYPES) if certs is not None else None) or "")
    try:
        openssl("x509", "-inform", "DER", "-noout", input=der)
    except subprocess.CalledProcessError:
        return element("ImportCertificateResponse", fields([("result", FAILED)]))
    keep_chain(device, "future" if flag(request, CA_TYPES, "isFutureCert") else "current", ssl.DER_cert_to_PEM_cert(der))
    return element("ImportCertificateResponse", fields([("result", 2)]))


def set_certificate_op_status(request):
    device = field(request, CA_TYPES, "deviceGUID")
    status = field(request, CA_TYPES, "status")
    if not device_known(device) or not status:
        return element("SetCertificateOpStatusResponse", fields([("result", FAILED)]))
    append_line(ca_file("op-status", device), status)
    return element("SetCertificateOpStatusResponse", fields([("result", 0)]))


def get_certificate(request):
    device = known_device(field(request, CA_TYPES, "deviceGUID"))
    pem = read_chain(device, "future" if flag(request, CA_TYPES, "isFutureCert") else "current")
    return element("GetCertificateResponse", fields([("result", 0 if pem else FAILED)]) + certificates(pem))


def activate_certificate(request):
    device = known_device(field(request, CA_TYPES, "deviceGUID"))
    future = read_chain(device, "future")
    if future:
        keep_chain(device, "current", future)
        os.remove(ca_file("certs", device, "future.pem"))
    return element("ActivateCertificateResponse", fields([("result", bool(future))]))


def get_canceled_remints(request):
    return element("GetCanceledRemintsResponse", "".join(
        element("CanceledRemintObject", fields([("GUID", guid), ("Status", status)])) for guid, status in canceled_remints()))


# request element -> (service namespace, type namespace, SOAP action, handler)
OPERATIONS = {}
for name, action, handler in [
        ("PingRequest", "ping", ping),
        ("DeviceUpdateStatusRequest", "setDeviceUpdateStatus", set_device_update_status),
        ("AssignedSystemUpdatesRequest", "getAssignedSystemUpdates", get_assigned_system_updates),
        ("ResetAssignedSystemUpdatesRequest", "resetAssignedSystemUpdates", reset_assigned_system_updates),
        ("GetSystemUpdatesRequest", "getSystemUpdates", get_system_updates),
        ("AllAssignedSystemUpdateCommandsRequest", "getAllAssignedSystemUpdateCommands", get_all_assigned_system_update_commands),
        ("AssignedSystemUpdateCommandsRequest", "getAssignedSystemUpdateCommands", get_assigned_system_update_commands),
        ("getCurrentZeUSConfigRequest", "getCurrentZeUSConfig", get_current_zeus_config)]:
    OPERATIONS["{%s}%s" % (SU_NS, name)] = (SU_NS, SU_TYPES, SU_NS + "/" + action, handler)
for name, action, handler in [
        ("IssueTokenRequest", "issueToken", issue_token),
        ("SignCertificateRequest", "signCertificate", sign_certificate),
        ("RemintCertificateRequest", "remintCertificate", remint_certificate),
        ("ImportCertificateRequest", "importCertificate", import_certificate),
        ("SetCertificateOpStatusRequest", "setCertificateOpStatus", set_certificate_op_status),
        ("GetCertificateRequest", "getCertificate", get_certificate),
        ("ImportCSRRequest", "importCSR", import_csr),
        ("IssueCertificateRequest", "issueCertificate", issue_certificate),
        ("ActivateCertificateRequest", "activateCertificate", activate_certificate)]:
    OPERATIONS["{%s}%s" % (CA_NS, name)] = (CA_NS, CA_TYPES, CA_ACTION + action, handler)
OPERATIONS["{%s}GetCanceledRemintsRequest" % CA_NS] = (
    CA_NS, CA_TYPES, "http://novell.com/talsario/webservice/caservice/soap/getCanceledRemints", get_canceled_remints)


def envelope(body, service_ns=SOAP_NS, types_ns=SOAP_NS):
    return ('<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="%s" xmlns:s="%s" xmlns:t="%s"><soap:Body>%s'
            '</soap:Body></soap:Envelope>' % (SOAP_NS, service_ns, types_ns, body)).encode("utf-8")


def fault(code, message):
    return envelope("<soap:Fault><faultcode>soap:%s</faultcode><faultstring>%s</faultstring><detail/></soap:Fault>" % (code, escape(message)))


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, status, body, content_type="text/xml; charset=utf-8", headers=()):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)

    def authenticated(self):
        auth = self.headers.get("Authorization", "")
        if not auth.startswith("Basic "):
            return False
        try:
            user, _, password = base64.b64decode(auth[6:]).decode("utf-8").partition(":")
        except ValueError:
            return False
        return device_known(user) and device_password(user) == password

    def do_GET(self):
        self.answer(200, b"Talsario stand-in server\n", "text/plain")

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if not self.authenticated():
            self.answer(401, b"Unauthorized\n", "text/plain", [("WWW-Authenticate", 'Basic realm="Talsario"')])
            return
        try:
            request = ET.fromstring(body).find("{%s}Body" % SOAP_NS)[0]
        except (ET.ParseError, TypeError, IndexError):
            self.answer(500, fault("Client", "Not a SOAP request"))
            return
        operation = OPERATIONS.get(request.tag)
        action = (self.headers.get("SOAPAction") or "").strip('"')
        if operation is None or operation[2] != action:
            self.answer(500, fault("Client", "No operation %s for action %s" % (request.tag, action)))
            return
        try:
            with lock:
                self.answer(200, envelope(operation[3](request), operation[0], operation[1]))
        except Refused as e:
            self.answer(500, fault("Client", str(e)))
        except Exception as e:
            self.answer(500, fault("Server", "%s: %s" % (type(e).__name__, e)))

    def log_message(self, format, *args):
        with lock:
            append_line(path("server.log"), "%s %s" % (self.log_date_time_string(), format % args))


def main():
    global data
    parser = argparse.ArgumentParser(description=__doc__.split("\n")[0])
    parser.add_argument("--data", required=True)
    parser.add_argument("--http", type=int, default=0)
    parser.add_argument("--https", type=int, default=0)
    options = parser.parse_args()
    data = os.path.abspath(options.data)
    make_ca()
    plain = http.server.ThreadingHTTPServer(("127.0.0.1", options.http), Handler)
    secure = http.server.ThreadingHTTPServer(("127.0.0.1", options.https), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(ca_file("https.cert"), ca_file("https.key"))
    secure.socket = context.wrap_socket(secure.socket, server_side=True, do_handshake_on_connect=False)
    for server in (plain, secure):
        threading.Thread(target=server.serve_forever, daemon=True).start()
    print("http://127.0.0.1:%d https://127.0.0.1:%d" % (plain.server_address[1], secure.server_address[1]), flush=True)
    try:
        threading.Event().wait()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
