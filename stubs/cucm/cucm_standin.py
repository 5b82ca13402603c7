#!/usr/bin/env python3
"""Stand-in for Cisco CUCM (Unified Communications Manager), for trying and testing the ValraNix API.

Plain HTTP on 127.0.0.1, over the device/user table in a JSON file (data.json). It answers exactly what the
ValraNix code sends:

  POST /axl/  (AXL SOAP, Basic credentials from "axlUsers"; a wrong or missing one gets HTTP 401)
    getCCMVersion    -> <return><componentVersion><version>{version}</version></componentVersion></return>
    executeSQLQuery  -> <return><row><column>value</column>...</row>...</return> for
        * the devices having a line:            ... devicenumplanmap ... WHERE n.dnorpattern = '{dn}'
        * the devices with a BLF button on it:  ... blfspeeddial ...     WHERE n.dnorpattern = '{dn}'
        * the end users' departments:           SELECT DISTINCT department FROM enduser ...
      (the columns are the SELECT list's aliases: d.name, d.description, tm.name, rp.name, n.dnorpattern)
    updatePhone      -> <name>, <hlogStatus>On|Off</hlogStatus>: the HLog state to apply
    applyPhone       -> <name>: applies it (the live HLog state changes)
    any other operation or query -> HTTP 500 SOAP fault with <axlError><axlcode>/<axlmessage>
  POST /perfmonservice2/services/PerfmonService  (PerfMon SOAP, same credentials)
    perfmonCollectCounterData, Object "Cisco Hunt Pilots" -> per hunt pilot:
        lineCallsInQueue, lineAgentsAvail (members whose live HLog is on), lineWaitTime (seconds)
  GET  <any prefix>eptList  (UDS end-user list the departments code reads, no credentials)
    -> <endUsers><endUser><userName/>...<Department>x</Department></endUser>...</endUsers>
  GET  /hlog  (for tries and tests) -> JSON {device name: live HLog state (true = logged in)}

Usage: python3 cucm_standin.py PORT [DATA_FILE]
"""

import base64
import json
import os
import re
import sys
import threading
import uuid
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

SOAP_ENV = "http://schemas.xmlsoap.org/soap/envelope/"
PERFMON_NS = "http://schemas.cisco.com/ast/soap"
HUNT_PILOT_OBJECT = "Cisco Hunt Pilots"


class Fault(Exception):
    def __init__(self, code, message):
        super().__init__(message)
        self.code = code
        self.message = message


class Cucm:
    """The table and the live state (HLog) of the stand-in."""

    def __init__(self, data):
        self.lock = threading.Lock()
        self.version = data["version"]
        self.users = {u["username"]: u["password"] for u in data.get("axlUsers", [])}
        self.devices = data.get("devices", [])
        self.end_users = data.get("endUsers", [])
        self.hunt_pilots = data.get("huntPilots", [])
        for device in self.devices:
            device.setdefault("uuid", "{" + str(uuid.uuid5(uuid.NAMESPACE_DNS, device["name"])).upper() + "}")
            device["pendingHlog"] = device.get("hlog", False)

    def authorized(self, header):
        if not header or not header.startswith("Basic "):
            return False
        try:
            user, _, password = base64.b64decode(header[6:]).decode("utf-8").partition(":")
        except (ValueError, UnicodeDecodeError):
            return False
        return user in self.users and self.users[user] == password

    def device(self, name):
        for device in self.devices:
            if device["name"].lower() == (name or "").lower():
                return device
        raise Fault(5007, "Item not valid: The specified Phone was not found")

    # ---- AXL operations
    def get_ccm_version(self, request):
        return ("<componentVersion><version>%s</version></componentVersion>" % escape(self.version))

    def update_phone(self, request):
        device = self.device(child_text(request, "name"))
        status = child_text(request, "hlogStatus")
        if status is not None:
            if status not in ("On", "Off"):
                raise Fault(5003, "Invalid value for hlogStatus: %s" % status)
            with self.lock:
                device["pendingHlog"] = status == "On"
        return escape(device["uuid"])

    def apply_phone(self, request):
        device = self.device(child_text(request, "name"))
        with self.lock:
            device["hlog"] = device["pendingHlog"]
        return escape(device["uuid"])

    def execute_sql_query(self, request):
        sql = child_text(request, "sql") or ""
        lower = sql.lower()
        if re.search(r"\bfrom\s+enduser\b", lower) and "department" in lower:
            departments = sorted({u.get("department", "") for u in self.end_users if u.get("department")})
            return "".join("<row><department>%s</department></row>" % escape(d) for d in departments)
        if "devicenumplanmap" in lower or "blfspeeddial" in lower:
            match = re.search(r"dnorpattern\s*=\s*'((?:[^']|'')*)'", sql, re.IGNORECASE)
            if match is None:
                raise Fault(-1, "The stand-in needs a n.dnorpattern = '...' condition")
            dn = match.group(1).replace("''", "'")
            key = "lines" if "devicenumplanmap" in lower else "blf"
            columns = select_columns(sql)
            rows = []
            for device in self.devices:
                for line in device.get(key, []):
                    if line["dn"] == dn:
                        values = {"name": device["name"], "description": device.get("description", ""),
                                  "model": device.get("model", ""), "partition": line.get("partition", ""),
                                  "dn": line["dn"]}
                        rows.append("<row>%s</row>" % "".join(
                            "<%s>%s</%s>" % (alias, escape(values[field]), alias) for alias, field in columns))
            return "".join(rows)
        raise Fault(-1, "The CUCM stand-in does not know this query: %s" % sql)

    # ---- PerfMon
    def perfmon_collect_counter_data(self, request):
        host = child_text(request, "Host") or "cucm"
        obj = child_text(request, "Object")
        if obj != HUNT_PILOT_OBJECT:
            raise Fault(0, "Object not found: %s" % obj)
        items = []
        with self.lock:
            live = {d["name"]: d.get("hlog", False) for d in self.devices}
        for pilot in self.hunt_pilots:
            available = sum(1 for member in pilot.get("members", []) if live.get(member, False))
            counters = (("lineCallsInQueue", pilot.get("callsInQueue", 0)),
                        ("lineAgentsAvail", available),
                        ("lineWaitTime", pilot.get("longestWaitSeconds", 0)))
            for counter, value in counters:
                name = "\\\\%s\\%s(%s)\\%s" % (host, obj, pilot["number"], counter)
                items.append("<ns1:perfmonCollectCounterDataReturn><ns1:Name>%s</ns1:Name><ns1:Value>%d</ns1:Value>"
                             "<ns1:CStatus>1</ns1:CStatus></ns1:perfmonCollectCounterDataReturn>" % (escape(name), value))
        return "".join(items)

    # ---- UDS
    def end_user_list(self):
        users = []
        for u in self.end_users:
            users.append("<endUser><userName>%s</userName><firstName>%s</firstName><lastName>%s</lastName>"
                         "<telephoneNumber>%s</telephoneNumber><mailid>%s</mailid><Department>%s</Department></endUser>"
                         % tuple(escape(u.get(k, "")) for k in
                                 ("userid", "firstName", "lastName", "telephoneNumber", "mailid", "department")))
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><endUsers totalCount=\"%d\">%s</endUsers>" % (
            len(self.end_users), "".join(users))


def child_text(element, local_name):
    for child in element:
        if child.tag.split("}")[-1] == local_name:
            return child.text or ""
    return None


def split_top_level(text):
    parts, depth, current = [], 0, []
    for ch in text:
        if ch == "(":
            depth += 1
        elif ch == ")":
            depth -= 1
        if ch == "," and depth == 0:
            parts.append("".join(current))
            current = []
        else:
            current.append(ch)
    parts.append("".join(current))
    return parts


SOURCE_FIELDS = (("d.name", "name"), ("d.description", "description"), ("tm.name", "model"),
                 ("rp.name", "partition"), ("n.dnorpattern", "dn"))


def select_columns(sql):
    """[(element name, field)] from the SELECT list: an alias (AS x) or else the column name."""
    match = re.search(r"select\s+(.*?)\s+from\s", sql, re.IGNORECASE | re.DOTALL)
    if match is None:
        raise Fault(-1, "The stand-in cannot read the SELECT list")
    columns = []
    for item in split_top_level(match.group(1)):
        item = item.strip()
        alias_match = re.match(r"(.*?)\s+as\s+(\w+)$", item, re.IGNORECASE | re.DOTALL)
        expr, alias = (alias_match.group(1), alias_match.group(2)) if alias_match else (item, None)
        normalized = re.sub(r"\s+", "", expr.lower())
        field = next((f for source, f in SOURCE_FIELDS if source in normalized), None)
        if field is None:
            raise Fault(-1, "The stand-in does not know the column %s" % expr)
        columns.append((alias or expr.split(".")[-1].strip(), field))
    return columns


def envelope(body):
    return ("<?xml version='1.0' encoding='UTF-8'?><soapenv:Envelope xmlns:soapenv=\"%s\"><soapenv:Body>%s"
            "</soapenv:Body></soapenv:Envelope>" % (SOAP_ENV, body))


def fault_envelope(fault, operation):
    return envelope("<soapenv:Fault><faultcode>soapenv:Server</faultcode><faultstring>%s</faultstring>"
                    "<detail><axlError><axlcode>%d</axlcode><axlmessage>%s</axlmessage><request>%s</request>"
                    "</axlError></detail></soapenv:Fault>"
                    % (escape(fault.message), fault.code, escape(fault.message), escape(operation or "")))


AXL_OPERATIONS = {
    "getCCMVersion": Cucm.get_ccm_version,
    "executeSQLQuery": Cucm.execute_sql_query,
    "updatePhone": Cucm.update_phone,
    "applyPhone": Cucm.apply_phone,
}


class Handler(BaseHTTPRequestHandler):
    server_version = "CUCM-standin/1.0"
    cucm = None

    def log_message(self, fmt, *args):
        sys.stderr.write("cucm stand-in: %s - %s\n" % (self.address_string(), fmt % args))

    def send(self, status, body, content_type="text/xml; charset=utf-8"):
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        path = self.path.split("?")[0]
        if path == "/hlog":
            with self.cucm.lock:
                state = {d["name"]: d.get("hlog", False) for d in self.cucm.devices}
            self.send(200, json.dumps(state), "application/json")
        elif path.endswith("eptList"):
            self.send(200, self.cucm.end_user_list())
        elif path.rstrip("/") == "/axl":
            self.send(200, "<html><body>Cisco CallManager: AXL Web Service (stand-in)</body></html>", "text/html")
        else:
            self.send(404, "<html><body>Not found</body></html>", "text/html")

    def do_POST(self):
        path = self.path.split("?")[0].rstrip("/")
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length).decode("utf-8", errors="replace")
        if path not in ("/axl", "/perfmonservice2/services/PerfmonService"):
            self.send(404, "<html><body>Not found</body></html>", "text/html")
            return
        if not self.cucm.authorized(self.headers.get("Authorization")):
            self.send(401, "<html><body>HTTP Status 401 - Unauthorized</body></html>", "text/html")
            return
        operation = None
        try:
            try:
                root = ET.fromstring(body)
            except ET.ParseError as e:
                raise Fault(-1, "The request is not XML: %s" % e)
            soap_body = root.find("{%s}Body" % SOAP_ENV)
            if soap_body is None or len(soap_body) == 0:
                raise Fault(-1, "No SOAP Body")
            request = soap_body[0]
            namespace, _, operation = request.tag[1:].partition("}") if request.tag.startswith("{") else ("", "", request.tag)
            if path == "/axl":
                handler = AXL_OPERATIONS.get(operation)
                if handler is None:
                    raise Fault(-1, "The CUCM stand-in does not answer the AXL operation %s" % operation)
                result = handler(self.cucm, request)
                self.send(200, envelope("<ns:%sResponse xmlns:ns=\"%s\"><return>%s</return></ns:%sResponse>"
                                        % (operation, escape(namespace), result, operation)))
            else:
                if operation != "perfmonCollectCounterData":
                    raise Fault(-1, "The CUCM stand-in does not answer the PerfMon operation %s" % operation)
                result = self.cucm.perfmon_collect_counter_data(request)
                self.send(200, envelope("<ns1:perfmonCollectCounterDataResponse xmlns:ns1=\"%s\">%s"
                                        "</ns1:perfmonCollectCounterDataResponse>" % (PERFMON_NS, result)))
        except Fault as fault:
            self.send(500, fault_envelope(fault, operation))


def main():
    if len(sys.argv) < 2:
        sys.stderr.write("usage: cucm_standin.py PORT [DATA_FILE]\n")
        sys.exit(2)
    port = int(sys.argv[1])
    data_file = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "data.json")
    with open(data_file, encoding="utf-8") as f:
        Handler.cucm = Cucm(json.load(f))
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    sys.stderr.write("cucm stand-in: listening on http://127.0.0.1:%d (AXL /axl/, PerfMon, UDS ...eptList)\n" % port)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    server.server_close()


if __name__ == "__main__":
    main()
