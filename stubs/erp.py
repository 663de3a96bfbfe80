#!/usr/bin/python3
"""Stand-in for the Priority ERP web service. The library reaches it as its HTTP proxy
(http_proxy), so the code's own host names stay as they are. It serves
SoftwareVersionManager.aspx (robot, robot_family_id, code) and the RossTesters msgid calls over
a store of robot records kept in a JSON file, seeded from erp_robots.json: a Set writes what
the next Get reads.

    erp.py --port 8090 --store STATE.json
"""
import argparse, json, os, shutil, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, unquote

# the field orders of the replies (PriorityAPI.RobotInfoType and PartInfoType, after ErrorNumber, ErrorMsg, Ack)
ROBOT_FIELDS = ("Robot PRD MainboardSN BatterySN Model SwVersion MainboardVersion TestDate TestTime TestResult "
                "TestFailResult Spare1 Spare2 Spare3 Spare4 Spare5 BLEVer DSSWVer MonitorSWMain MonitorSWTest UISWMain "
                "UISWTest FrontBoard DockingStation DSMACAddress DriveMotorLeft DriveMotorRight MowingMotorLeft "
                "MowingMotorRight GSM SIMID IMEI").split()
PART_FIELDS = "Robot Part_number Model_name Software_id Model_id Brand_id Backup_battery Gsm_region Gps".split()
OK, NOT_FOUND = "ErrorNumber=0&ErrorMsg=&Ack=1", "ErrorNumber=1&ErrorMsg=Robot not found&Ack=1"


class Store:
    def __init__(self, path):
        self.path, self.lock = path, threading.Lock()
        if not os.path.exists(path):
            shutil.copy(os.path.join(os.path.dirname(os.path.abspath(__file__)), "erp_robots.json"), path)

    def read(self):
        with open(self.path) as f:
            return json.load(f)

    def update(self, robot, fields):
        with self.lock:
            robots = self.read()
            robots.setdefault(robot, {}).update(fields)
            with open(self.path, "w") as f:
                json.dump(robots, f, indent=1)


def pairs(query):
    return [(unquote(k), unquote(v)) for k, _, v in (p.partition("=") for p in query.split("&") if p)]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        query = pairs(url.query)
        arguments = {k.lower(): v for k, v in query}
        robots = self.server.store.read()
        record = robots.get(arguments.get("robot", ""))
        if url.path.endswith("SoftwareVersionManager.aspx"):
            signed = url.query.rsplit("&code=", 1)[0]
            if str(sum(signed.encode()) & 0xFF) != arguments.get("code"):
                body = "ErrorNumber=2&ErrorMsg=Bad code"
            elif record is None:
                body = NOT_FOUND
            else:
                body = "&".join(["ftp://files/%s/%s" % (arguments["robot_family_id"], record["SwVersion"]), record["SwVersion"],
                                 record["Adaptor"], record["SwTestVersion"], record["MainboardVersion"], "Ack=1"])
        else:
            body = self.ross(arguments.get("msgid", ""), arguments.get("robot", ""), record, query)
        data = body.encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def ross(self, message, robot, record, query):
        if message.startswith("Set"):
            fields = {k: v for k, v in query if k in ROBOT_FIELDS and k != "Robot"}
            if record is None:
                return NOT_FOUND
            self.server.store.update(robot, fields)
            return OK
        if record is None:
            return NOT_FOUND
        if message == "GetIsStolenRobot":
            return OK + "&Robot=%s&Stolen=%s" % (robot, record["Stolen"])
        names = PART_FIELDS if message == "GetPartInfo" else ROBOT_FIELDS
        return "&".join([OK] + ["%s=%s" % (n, robot if n == "Robot" else record.get(n, "")) for n in names])

    def log_message(self, *args):
        pass


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8090)
    parser.add_argument("--store", required=True)
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.store = Store(args.store)
    server.serve_forever()


if __name__ == "__main__":
    main()
