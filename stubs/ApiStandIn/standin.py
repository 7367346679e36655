"""API stand-in: a mitmproxy addon that answers in place of the connectors' remote web APIs.

It is not any of those APIs. The program reaches it as its proxy (deploy.config's Proxy section), and it
answers every request from files that the user puts into a data folder, so that connectors run here
without the network:

    mitmdump -p 8081 --set connection_strategy=lazy -s stubs/ApiStandIn/standin.py --set standin_data=DATA

(or the environment variable STANDIN_DATA in place of the option).

DATA/<host>/<url path>/ holds the answers for that path. A file is named for the method (GET.json,
POST.xml), or any.<ext> for every method; after an "@" a name may carry query pairs (GET@page=2.json,
GET@a=1&b=2.json): of the files whose pairs all stand in the request's query, the one with the most pairs
wins, and a file for the method wins over an any file with as many. A SOAP request (a SOAPAction header) is
matched by its operation, the last part of that action, in place of its method. The extension gives the
Content-Type. A sidecar "<answer file>.headers" (GET.json.headers) adds each of its "Name: value" lines to the
answer's headers (a Content-Type or Content-Length line replaces the one made from the file, as for a HEAD
answer), and its line "Status: NNN" sets the status code (200 without it), e.g.:

    Status: 201
    ETag: "9b2cf535f27731c974343645a3985328"
    Link: <https://api.example.com/v1/items?page=2>; rel="next"

Without a matching file the answer is 404 with a JSON body that names the folder looked in.
Each request (time, method, URL, headers, body) is appended to DATA/requests.log.
"""
import json
import os
import time
from http import HTTPStatus
from urllib.parse import parse_qsl, unquote

from mitmproxy import ctx, http

CONTENT_TYPES = {
    "json": "application/json; charset=utf-8",
    "xml": "text/xml; charset=utf-8",
    "csv": "text/csv; charset=utf-8",
    "txt": "text/plain; charset=utf-8",
    "html": "text/html; charset=utf-8",
    "gz": "application/gzip",
    "zip": "application/zip",
}


def soap_operation(flow):
    action = flow.request.headers.get("SOAPAction")
    if action is None:
        return None
    action = action.strip().strip('"')
    parts = [p for p in action.replace("#", "/").split("/") if p]
    return parts[-1] if parts else None


def parse_name(file_name):
    """(verb, pairs, extension) of a file name such as GET@page=2.json, or None."""
    stem, dot, ext = file_name.rpartition(".")
    if not dot or ext.lower() not in CONTENT_TYPES:
        return None
    verb, _, query = stem.partition("@")
    return verb, parse_qsl(query, keep_blank_values=True), ext.lower()


def choose(folder, verb, query):
    """The best file of the folder for the verb (method or SOAP operation) and the query's pairs."""
    best = None
    for file_name in os.listdir(folder):
        if not os.path.isfile(os.path.join(folder, file_name)):
            continue
        parsed = parse_name(file_name)
        if parsed is None:
            continue
        file_verb, pairs, ext = parsed
        if file_verb.lower() != verb.lower() and file_verb.lower() != "any":
            continue
        if not all(pair in query for pair in pairs):
            continue
        rank = (len(pairs), file_verb.lower() != "any")
        if best is None or rank > best[0]:
            best = (rank, file_name, ext)
    return best


class StandIn:
    def load(self, loader):
        loader.add_option(
            name="standin_data",
            typespec=str,
            default=os.environ.get("STANDIN_DATA", "standin-data"),
            help="The folder of answers: DATA/<host>/<url path>/<METHOD>[@pairs].<ext>",
        )

    def log_request(self, data, flow):
        request = flow.request
        headers = "".join(f"  {k}: {v}\n" for k, v in request.headers.items())
        body = request.get_text(strict=False) or ""
        with open(os.path.join(data, "requests.log"), "a", encoding="utf-8") as log:
            log.write(f"{time.strftime('%Y-%m-%dT%H:%M:%S')} {request.method} {request.pretty_url}\n{headers}{body}\n\n")

    def request(self, flow: http.HTTPFlow):
        data = ctx.options.standin_data
        os.makedirs(data, exist_ok=True)
        self.log_request(data, flow)

        path = unquote(flow.request.path.split("?", 1)[0]).strip("/")
        folder = os.path.join(data, flow.request.pretty_host, *[p for p in path.split("/") if p not in ("", ".", "..")])
        verb = soap_operation(flow) or flow.request.method
        query = list(flow.request.query.items(multi=True))
        found = choose(folder, verb, query) if os.path.isdir(folder) else None
        if found is None:
            body = json.dumps({"error": "The API stand-in has no answer for this request", "method": verb, "folder": folder})
            flow.response = http.Response.make(404, body, {"Content-Type": CONTENT_TYPES["json"]})
            return
        _, file_name, ext = found
        answer = os.path.join(folder, file_name)
        status, headers = 200, []
        if os.path.isfile(answer + ".headers"):
            with open(answer + ".headers", encoding="utf-8") as f:
                for line in f:
                    name, colon, value = line.strip().partition(":")
                    if not colon:
                        continue
                    name, value = name.strip(), value.strip()
                    if name.lower() == "status":
                        status = int(value)
                    else:
                        headers.append((name, value))
        with open(answer, "rb") as f:
            flow.response = http.Response.make(status, f.read(), {"Content-Type": CONTENT_TYPES[ext]})
        if status in HTTPStatus.__members__.values():
            flow.response.reason = HTTPStatus(status).phrase
        # After make(), so that a sidecar's Content-Type or Content-Length (a HEAD answer's) is the one sent.
        for name, value in headers:
            if name.lower() in ("content-type", "content-length"):
                flow.response.headers[name] = value
            else:
                flow.response.headers.add(name, value)

addons = [StandIn()]
