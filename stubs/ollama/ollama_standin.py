#!/usr/bin/env python3
"""Stand-in for an Ollama server, for tests and for running ElraNex on a machine without Ollama.

It is NOT Ollama and runs no model. It listens on 127.0.0.1 only and answers the HTTP endpoints
ElraNex calls, computing every answer from the request:

  GET  /, /api/version, /api/tags    the runtime check (the models it "has": --models)
  POST /api/pull                     adds the model to the tag list, streaming pull statuses
  POST /api/chat                     Graffetta: answers with the sentences of the manual excerpts in the
                                     prompt that best match the question, or with the prompt's
                                     not-found sentence; streamed as NDJSON or not, as asked.
                                     OCR (a message with images): reads the image with Debian's
                                     `tesseract` and replies as JSON {kind, content, caption} when the
                                     request asks for format "json".
  POST /api/embed                    hashed bag-of-words vectors, L2-normalised

Usage: python3 stubs/ollama/ollama_standin.py [--port 11434] [--models a,b,c]
ElraNex finds it at its default address http://127.0.0.1:11434; on another port set
ELRANEX_OLLAMA_URL=http://127.0.0.1:PORT.
"""

import argparse
import base64
import hashlib
import json
import math
import os
import re
import shutil
import subprocess
import tempfile
import threading
import time
import unicodedata
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DEFAULT_MODELS = "gemma3:1b,bge-m3,qwen2.5vl:3b"
EMBED_DIMS = 256
NOT_FOUND_MARK = "reply exactly with this sentence and nothing else:"
STOP_WORDS = set("""
a an the and or of to in on at by for with from into as is are was be it its this that these those
i me my you your we our he she they them do does did can could how what which where when who why
there here not no yes if then so but about all any some one will would should may have has had get want
use using used
""".split())

models = set()
models_lock = threading.Lock()


def now():
    return time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime())


def fold(text):
    text = unicodedata.normalize("NFD", text.lower())
    return "".join(ch for ch in text if unicodedata.category(ch) != "Mn")


def content_words(text):
    """Words of three or more letters, without stop words, cut to a 5-letter stem."""
    return {w[:5] for w in re.findall(r"[^\W\d_]{3,}", fold(text)) if w not in STOP_WORDS}


def sentences(text):
    parts = re.split(r"(?<=[.!?])\s+|\n+", text)
    return [p.strip() for p in parts if p.strip()]


def with_tag(name):
    return name if ":" in name else name + ":latest"


def parse_prompt(messages):
    """The not-found sentence, the numbered excerpts and the question of a Graffetta prompt."""
    system = "\n".join(m.get("content", "") for m in messages if m.get("role") == "system")
    user = "\n".join(m.get("content", "") for m in messages if m.get("role") == "user")
    not_found = ""
    if NOT_FOUND_MARK in system:
        not_found = system.split(NOT_FOUND_MARK, 1)[1].strip()
    question_match = re.search(r"^Question:\s*(.*)$", user, re.M)
    question = question_match.group(1).strip() if question_match else user.strip().splitlines()[-1:]
    if isinstance(question, list):
        question = question[0] if question else ""
    body = user[: question_match.start()] if question_match else user
    body = re.split(r"^Labels \(", body, flags=re.M)[0]
    excerpts = []
    for match in re.finditer(r"^\[(\d+)\] ([^\n]*)\n(.*?)(?=^\[\d+\] |\Z)", body, re.M | re.S):
        excerpts.append((match.group(2).strip(), match.group(3).strip()))
    return not_found, excerpts, question


def answer_from_excerpts(messages, limit):
    not_found, excerpts, question = parse_prompt(messages)
    asked = content_words(question)
    best, best_score = None, 0
    for title, text in excerpts:
        score = len(asked & content_words(title + " " + text))
        if score > best_score:
            best, best_score = (title, text), score
    if best is None:
        return not_found or "I don't know."
    ranked = [(len(asked & content_words(s)), i, s) for i, s in enumerate(sentences(best[1]))]
    chosen = sorted([r for r in ranked if r[0] > 0], key=lambda r: (-r[0], r[1]))[:3]
    if not chosen:
        chosen = ranked[:2]
    words = " ".join(s for _, _, s in sorted(chosen, key=lambda r: r[1])).split()
    return " ".join(words[:limit])


def read_image(b64):
    """Text in the image, read by tesseract; None when tesseract is not installed."""
    if shutil.which("tesseract") is None:
        return None
    data = base64.b64decode(b64)
    with tempfile.NamedTemporaryFile(suffix=".img", delete=False) as handle:
        handle.write(data)
        path = handle.name
    try:
        result = subprocess.run(["tesseract", path, "stdout", "--psm", "6"],
                                capture_output=True, text=True, timeout=60)
        return "\n".join(line.strip() for line in result.stdout.splitlines() if line.strip())
    finally:
        os.unlink(path)


def ocr_reply(text, as_json):
    if not as_json:
        return text
    words = re.findall(r"[^\W\d_]{3,}", text)
    kind = "image" if not text else "text" if len(words) >= 2 else "formula"
    caption = "" if not text else f"{len(text.splitlines())} line(s) of {kind}"
    return json.dumps({"kind": kind, "content": text, "caption": caption})


def embed(text):
    vector = [0.0] * EMBED_DIMS
    for token in re.findall(r"\w+", fold(text)):
        digest = hashlib.md5(token.encode("utf-8")).digest()
        index = int.from_bytes(digest[:4], "little") % EMBED_DIMS
        vector[index] += 1.0 if digest[4] & 1 else -1.0
    norm = math.sqrt(sum(v * v for v in vector))
    return [v / norm for v in vector] if norm else vector


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        if self.server.verbose:
            super().log_message(fmt, *args)

    def send_json(self, status, payload):
        body = json.dumps(payload).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def send_stream(self, items):
        body = "".join(json.dumps(item) + "\n" for item in items).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/x-ndjson")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def read_json(self):
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            raw = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    self.rfile.readline()
                    break
                raw += self.rfile.read(size)
                self.rfile.readline()
        else:
            length = int(self.headers.get("Content-Length") or 0)
            raw = self.rfile.read(length) if length else b""
        return json.loads(raw or b"{}")

    def do_GET(self):
        if self.path == "/":
            body = b"Ollama is running"
            self.send_response(200)
            self.send_header("Content-Type", "text/plain")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)
        elif self.path == "/api/version":
            self.send_json(200, {"version": "0.0.0-standin"})
        elif self.path == "/api/tags":
            with models_lock:
                names = sorted(models)
            self.send_json(200, {"models": [{"name": n, "model": n, "modified_at": now(), "size": 0,
                                             "digest": hashlib.sha256(n.encode()).hexdigest()} for n in names]})
        else:
            self.send_json(404, {"error": "not found"})

    def do_POST(self):
        try:
            request = self.read_json()
        except ValueError as error:
            self.send_json(400, {"error": f"invalid JSON: {error}"})
            return
        if self.path == "/api/pull":
            self.pull(request)
        elif self.path == "/api/chat":
            self.chat(request)
        elif self.path == "/api/embed":
            self.embed(request)
        else:
            self.send_json(404, {"error": "not found"})

    def known(self, model):
        with models_lock:
            if with_tag(model) in models:
                return True
        self.send_json(404, {"error": f'model "{model}" not found, try pulling it first'})
        return False

    def pull(self, request):
        model = request.get("model") or request.get("name") or ""
        if not re.fullmatch(r"[\w.\-/]+(:[\w.\-]+)?", model):
            self.send_json(500, {"error": "pull model manifest: file does not exist"})
            return
        with models_lock:
            models.add(with_tag(model))
        steps = [{"status": "pulling manifest"},
                 {"status": f"pulling {hashlib.sha256(model.encode()).hexdigest()[:12]}", "total": 100, "completed": 100},
                 {"status": "verifying sha256 digest"}, {"status": "writing manifest"}, {"status": "success"}]
        if request.get("stream", True):
            self.send_stream(steps)
        else:
            self.send_json(200, steps[-1])

    def chat(self, request):
        model = request.get("model", "")
        if not self.known(model):
            return
        messages = request.get("messages") or []
        stream = request.get("stream", True)
        if not messages:
            self.send_json(200, {"model": model, "created_at": now(), "done": True, "done_reason": "load",
                                 "message": {"role": "assistant", "content": ""}})
            return
        images = [image for m in messages for image in (m.get("images") or [])]
        if images:
            text = read_image(images[0])
            if text is None:
                self.send_json(500, {"error": "the stand-in cannot read images: tesseract is not installed"})
                return
            answer = ocr_reply(text, request.get("format") is not None)
        else:
            limit = int((request.get("options") or {}).get("num_predict") or 256)
            answer = answer_from_excerpts(messages, limit if limit > 0 else 256)
        if stream:
            items = [{"model": model, "created_at": now(), "message": {"role": "assistant", "content": word + " "},
                      "done": False} for word in answer.split()]
            items.append({"model": model, "created_at": now(), "message": {"role": "assistant", "content": ""},
                          "done": True, "done_reason": "stop"})
            self.send_stream(items)
        else:
            self.send_json(200, {"model": model, "created_at": now(), "done": True, "done_reason": "stop",
                                 "message": {"role": "assistant", "content": answer}})

    def embed(self, request):
        model = request.get("model", "")
        if not self.known(model):
            return
        inputs = request.get("input") or []
        if isinstance(inputs, str):
            inputs = [inputs]
        self.send_json(200, {"model": model, "embeddings": [embed(text) for text in inputs]})


def main():
    parser = argparse.ArgumentParser(description="Stand-in Ollama server on 127.0.0.1")
    parser.add_argument("--port", type=int, default=11434)
    parser.add_argument("--models", default=DEFAULT_MODELS, help="comma-separated model tags it has")
    parser.add_argument("--verbose", action="store_true")
    args = parser.parse_args()
    models.update(with_tag(m.strip()) for m in args.models.split(",") if m.strip())
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.daemon_threads = True
    server.verbose = args.verbose
    print(f"ollama stand-in listening on http://127.0.0.1:{server.server_address[1]}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
