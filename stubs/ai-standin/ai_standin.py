#!/usr/bin/env python3
# Stub (AI service stand-in): a small local HTTP service that answers the two requests the
# program's AI providers send, on 127.0.0.1 only:
#   POST /v1/responses (OpenAI Responses API, key in "Authorization: Bearer ...")
#   POST /v1/messages  (Anthropic Messages API, key in "x-api-key", forced tool = output schema)
# It accepts only the key it was started with (401 otherwise). Each answer is built from the
# request itself, in the JSON schema the request carries: a classification reads intent, promised
# date and invoice reference from the customer text by simple rules; a reply draft quotes the
# subject. Usage: ai_standin.py --port 8765 --key test-key
import argparse
import json
import re
import uuid
from datetime import date
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def texts_of(request):
    """All text parts of the request: instructions, trusted context and customer content."""
    parts = [request.get("instructions") or "", request.get("system") or ""]
    for item in request.get("input") or request.get("messages") or []:
        for content in item.get("content") or []:
            parts.append(content.get("text") or "")
    return "\n".join(parts)


def schema_of(request):
    if "text" in request:
        fmt = request["text"]["format"]
        return fmt["name"], fmt["schema"]
    tool = request["tools"][0]
    return tool["name"], tool["input_schema"]


def customer_content(text):
    """The customer's text between the two markers that carry the boundary named in the context."""
    boundary = re.search(r"Kennung des Kundeninhalts: (\S+)", text)
    marker = re.escape(boundary.group(1)) if boundary else r"\S+"
    match = re.search(r"_START id=" + marker + r">>>\n(.*?)\n<<<UNTRUSTED_CUSTOMER_MESSAGE_END id=" + marker, text, re.S)
    return match.group(1) if match else ""


def today_of(text):
    match = re.search(r"Heutiges Datum: (\d{4})-(\d{2})-(\d{2})", text)
    return date(*map(int, match.groups())) if match else date.today()


def classify(text):
    content = customer_content(text)
    subject = re.search(r"Betreff: (.*)", content)
    lower = content.lower()
    today = today_of(text)
    reference = re.search(r"\b[A-Z]{2,}-[0-9A-Z-]*\d\b", content)
    result = {"intent": "Unknown", "confidence": 0.3, "payment_promise_date": "",
              "invoice_reference": reference.group(0) if reference else "",
              "reason_short": "Keine eindeutige Aussage erkannt.", "requires_human_review": True}
    promised = re.search(r"(\d{1,2})\.(\d{1,2})\.(\d{2,4})?", lower)
    if promised and re.search(r"zahl|überweis", lower):
        day, month, year = int(promised.group(1)), int(promised.group(2)), promised.group(3)
        when = date(int(year) + (2000 if len(year) == 2 else 0) if year else today.year, month, day)
        if not year and when < today:
            when = date(today.year + 1, month, day)
        result.update(intent="PaymentPromised", confidence=0.9, payment_promise_date=when.isoformat(),
                      reason_short=f"Kunde sagt Zahlung bis {when.strftime('%d.%m.%Y')} zu.")
    elif re.search(r"bereits bezahlt|schon bezahlt|überwiesen|beglichen", lower):
        result.update(intent="AlreadyPaid", confidence=0.85, reason_short="Kunde gibt an, bereits bezahlt zu haben.")
    elif re.search(r"reklam|beanstand|mangel|falsch|fehlerhaft|nicht vollständig", lower):
        result.update(intent="InvoiceDispute", confidence=0.8, reason_short="Kunde beanstandet die Rechnung.")
    elif re.search(r"rechnung.*(nicht erhalten|liegt nicht vor)", lower):
        result.update(intent="InvoiceMissing", confidence=0.8, reason_short="Rechnung liegt dem Kunden nicht vor.")
    elif "?" in content:
        result.update(intent="GeneralQuestion", confidence=0.7, reason_short="Kunde stellt eine Frage.")
    result["requires_human_review"] = result["intent"] in ("Unknown", "PaymentPromised")
    if subject:
        result["reason_short"] += f" (Betreff: {subject.group(1).strip()[:60]})"
    return result


def draft(text):
    content = customer_content(text)
    subject = re.search(r"Betreff: (.*)", content)
    original = subject.group(1).strip() if subject else "Ihre Nachricht"
    return {"subject": "AW: " + original,
            "body": f"Guten Tag,\n\nvielen Dank für Ihre Nachricht „{original}“. "
                    "Wir haben Ihre Angaben aufgenommen und melden uns, falls noch etwas offen ist."}


def answer(request):
    name, schema = schema_of(request)
    text = texts_of(request)
    properties = schema.get("properties", {})
    output = classify(text) if "intent" in properties else draft(text) if "subject" in properties else {}
    return name, {key: output.get(key, "") for key in properties}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        openai = self.path.rstrip("/").endswith("/v1/responses")
        anthropic = self.path.rstrip("/").endswith("/v1/messages")
        given = (self.headers.get("Authorization", "")[7:] if openai else self.headers.get("x-api-key", ""))
        if not (openai or anthropic):
            return self.reply(404, {"error": {"message": "unknown path"}})
        if given != self.server.key:
            return self.reply(401, {"error": {"type": "authentication_error", "message": "invalid api key"}})
        name, output = answer(request)
        if openai:
            return self.reply(200, {"id": "resp_" + uuid.uuid4().hex, "object": "response", "status": "completed",
                                    "model": request.get("model"),
                                    "output": [{"type": "message", "role": "assistant",
                                                "content": [{"type": "output_text", "text": json.dumps(output, ensure_ascii=False)}]}]})
        return self.reply(200, {"id": "msg_" + uuid.uuid4().hex, "type": "message", "role": "assistant",
                                "model": request.get("model"), "stop_reason": "tool_use",
                                "content": [{"type": "tool_use", "id": "toolu_" + uuid.uuid4().hex, "name": name, "input": output}]})

    def reply(self, status, body):
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--key", required=True)
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.key = args.key
    server.serve_forever()
