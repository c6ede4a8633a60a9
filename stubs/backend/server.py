"""Stand-in for the ZenbeRa Python backend, which cannot be had here.

A small HTTP server on 127.0.0.1:<--port>, Python 3 standard library only, with all state in memory.
It serves the endpoints the Windows app calls on this machine (status, workspace tools, Plays,
Blocks, chats, stacks, Community import) and computes every reply from what was stored. It is not a
model: a chat turn answers from the stored memories that match the message's words, and streams
that answer into the chat's log record in steps so that a poll sees it grow. BackendManager starts
it like the real backend (RAG_BACKEND_DIR=stubs/backend).
"""
import argparse
import base64
import json
import re
import threading
import time
import uuid
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlparse

LOCK = threading.RLock()
ACTIVE = {"group": "main"}
GROUPS = {"main"}
MEMORIES, FLOWS, BLOCKS, SCRIPTS, PLAYS, SPACES, CHATS = [], [], [], [], [], [], []
ACTIVE_CHAT = {}
DEFAULT_PROFILE = {"id": "default", "name": "Default (Chat Model)", "is_default": True}
PROFILES = [DEFAULT_PROFILE]
CONTEXT_LIMIT = 8192


class ApiError(Exception):
    def __init__(self, status, message):
        super().__init__(message)
        self.status = status


def now():
    return datetime.now(timezone.utc).isoformat()


def new_id():
    return uuid.uuid4().hex


def words(text):
    return set(re.findall(r"\w+", (text or "").lower()))


def page(rows, args, default_limit=100):
    offset = max(int(args.get("offset") or 0), 0)
    limit = max(int(args.get("limit") or default_limit), 0)
    return rows[offset:offset + limit]


def group_of(args):
    group = args.get("group_id") or (args.get("group_ids") or [None])[0] or ACTIVE["group"]
    GROUPS.add(group)
    return group


def find(rows, key, value, group=None):
    for row in rows:
        if row.get(key) == value and (group is None or row.get("group_id") == group):
            return row
    return None


def in_group(rows, group):
    return [row for row in rows if row.get("group_id") == group]


# ----------------------------------------------------------------------------------------- tools
def get_episodes(args):
    groups = args.get("group_ids") or [ACTIVE["group"]]
    rows = [m for m in MEMORIES if m["group_id"] in groups]
    return {"episodes": page(rows, args)}


def add_memory(args):
    memory = {"id": new_id(), "name": args.get("name") or "", "content": args.get("content") or "",
              "content_type": args.get("content_type") or "text", "thread": args.get("thread") or "default",
              "source_description": args.get("source_description") or "", "metadata": args.get("metadata") or {},
              "group_id": group_of(args), "created_at": now()}
    if not memory["content"].strip():
        return {"error": "Memory content is empty."}
    MEMORIES.append(memory)
    return {"message": "Memory saved.", "episode_id": memory["id"]}


def update_memory(args):
    memory = find(MEMORIES, "id", args.get("episode_id"))
    if memory is None:
        return {"error": "Memory not found."}
    for key in ("name", "content", "content_type", "thread"):
        if args.get(key) is not None:
            memory[key] = args[key]
    return {"message": "Memory updated.", "episode_id": memory["id"]}


def delete_episode(args):
    memory = find(MEMORIES, "id", args.get("episode_id"))
    if memory is None:
        return {"error": "Memory not found."}
    MEMORIES.remove(memory)
    return {"message": "Memory deleted."}


def list_flows(args):
    rows = [f for f in in_group(FLOWS, group_of(args)) if args.get("include_disabled") or f["enabled"]]
    return {"flows": page(rows, args)}


def save_flow(args):
    group = group_of(args)
    flow = find(FLOWS, "flow_id", args.get("flow_id"), group) if args.get("flow_id") else None
    if not (args.get("name") or (flow or {}).get("name")):
        return {"error": "A Flow needs a name."}
    if flow is None:
        flow = {"flow_id": new_id(), "group_id": group, "version": 0, "enabled": True, "created_at": now()}
        FLOWS.append(flow)
    for key in ("name", "purpose", "procedure", "note", "enabled", "source"):
        if args.get(key) is not None:
            flow[key] = args[key]
    flow["version"] += 1
    flow["updated_at"] = now()
    return {"flow_id": flow["flow_id"], "version": flow["version"], "flow": flow}


def delete_flow(args):
    flow = find(FLOWS, "flow_id", args.get("flow_id"), group_of(args))
    if flow is None:
        return {"error": "Flow not found."}
    FLOWS.remove(flow)
    for block in BLOCKS:
        block["flow_ids"] = [i for i in block["flow_ids"] if i != flow["flow_id"]]
    return {"message": "Flow deleted."}


BLOCK_LISTS = ("knowledge_ids", "flow_ids", "script_ids", "dependency_block_ids")


def block_connected(block):
    return any(block[key] for key in BLOCK_LISTS) or bool(block.get("parent_block_id"))


def list_blocks(args):
    rows = [b for b in in_group(BLOCKS, group_of(args)) if args.get("include_disconnected") or block_connected(b)]
    return {"blocks": page(rows, args)}


def apply_block(block, args):
    for key in ("scope", "summary", "status", "parent_block_id", "model_profile_id"):
        if key in args:
            block[key] = args[key]
    for key in BLOCK_LISTS:
        if key in args:
            block[key] = list(dict.fromkeys(args[key] or []))
    if block.get("parent_block_id") == block["block_id"] or block["block_id"] in block["dependency_block_ids"]:
        raise ApiError(400, "A Block cannot link to itself.")
    block["updated_at"] = now()


def create_block(args):
    group = group_of(args)
    if not (args.get("scope") or "").strip():
        return {"error": "A Block needs a scope."}
    block_id = args.get("block_id") or new_id()
    if find(BLOCKS, "block_id", block_id):
        return {"error": "A Block with this id already exists."}
    block = {"block_id": block_id, "group_id": group, "status": "active", "summary": "", "parent_block_id": None,
             "model_profile_id": DEFAULT_PROFILE["id"], "created_at": now(), **{key: [] for key in BLOCK_LISTS}}
    apply_block(block, args)
    BLOCKS.append(block)
    return {"block_id": block_id, "block": block}


def update_block(args):
    block = find(BLOCKS, "block_id", args.get("block_id"), group_of(args))
    if block is None:
        return {"error": "Block not found."}
    apply_block(block, args)
    return {"block_id": block["block_id"], "block": block}


def list_scripts(args):
    rows = [{k: v for k, v in s.items() if k != "code"} for s in in_group(SCRIPTS, group_of(args))]
    return {"scripts": page(rows, args)}


def read_script(args):
    script = find(SCRIPTS, "script_id", args.get("script_id"), group_of(args))
    if script is None:
        return {"found": False, "error": "Script not found."}
    return {"found": True, "script": script}


def delete_script(args):
    script = find(SCRIPTS, "script_id", args.get("script_id"), group_of(args))
    if script is None:
        return {"error": "Script not found."}
    SCRIPTS.remove(script)
    return {"message": "Script deleted."}


def set_script_enabled(args):
    script = find(SCRIPTS, "script_id", args.get("script_id"), group_of(args))
    if script is None:
        return {"error": "Script not found."}
    script["enabled"] = bool(args.get("enabled"))
    return {"script": script}


def list_spaces(args):
    return {"spaces": in_group(SPACES, group_of(args))}


def matching_memories(query, groups):
    wanted = words(query)
    scored = []
    for memory in MEMORIES:
        if memory["group_id"] not in groups:
            continue
        shared = wanted & words(memory["name"] + " " + memory["content"])
        if shared:
            scored.append((len(shared) / len(wanted), memory))
    scored.sort(key=lambda pair: -pair[0])
    return scored


def search_memory_facts(args):
    hits = matching_memories(args.get("query"), args.get("group_ids") or [ACTIVE["group"]])
    return {"results": [{"id": m["id"], "type": "passage", "text": m["content"], "score": round(score, 3)}
                        for score, m in hits[: int(args.get("k") or 10)]]}


def search_nodes(args):
    hits = matching_memories(args.get("query"), args.get("group_ids") or [ACTIVE["group"]])
    return {"nodes": [{"id": m["id"], "name": m["name"] or m["content"][:60], "kind": "memory",
                       "summary": m["content"][:200], "score": round(score, 3)}
                      for score, m in hits[: int(args.get("k") or 10)]]}


TOOLS = {f.__name__: f for f in (get_episodes, add_memory, update_memory, delete_episode, list_flows, save_flow,
                                 delete_flow, list_blocks, create_block, update_block, list_scripts, read_script,
                                 delete_script, set_script_enabled, list_spaces, search_nodes, search_memory_facts)}


def call_tool(body):
    tool = TOOLS.get(body.get("name"))
    if tool is None:
        return {"error": f"Unknown tool: {body.get('name')}"}
    try:
        return tool(body.get("arguments") or {})
    except ApiError as error:
        return {"error": str(error)}


# ----------------------------------------------------------------------------------------- chats
def chat_summary(chat):
    return {"id": chat["id"], "title": chat["title"], "created_at": chat["created_at"]}


def create_chat(group):
    chat = {"id": new_id(), "title": "New chat", "group_id": group, "created_at": now(), "logs": []}
    CHATS.append(chat)
    ACTIVE_CHAT[group] = chat["id"]
    return chat


def chat_turn(body):
    message = (body.get("message") or "").strip()
    if not message:
        raise ApiError(400, "The message is empty.")
    with LOCK:
        chat = find(CHATS, "id", body.get("chat_id"))
        if chat is None:
            raise ApiError(404, "Chat not found.")
        group = body.get("group_id") or chat["group_id"]
        started = time.monotonic()
        hits = matching_memories(message, [group])
        log = {"id": new_id(), "request_id": body.get("request_id") or new_id(), "prompt": message,
               "status": "running", "started_at": now(), "completed_at": None, "final_answer": "",
               "tool_calls": [{"name": "search_memory_facts", "arguments": {"query": message, "group_ids": [group]},
                               "result": {"results": [{"id": m["id"], "text": m["content"]} for _, m in hits[:5]]}}],
               "metrics": {}, "flow_model": {"flow_id": None}}
        chat["logs"].append(log)
        if chat["title"] == "New chat":
            chat["title"] = message[:40]
    if hits:
        answer = f"I found {len(hits)} stored memor{'y' if len(hits) == 1 else 'ies'} about that:\n\n" + "\n".join(
            f"- **{m['name'] or 'Memory'}**: {m['content'][:200]}" for _, m in hits[:5])
    else:
        answer = "I have no stored memories about that yet."
    pieces = re.findall(r"\S+\s*", answer)
    for index in range(0, len(pieces), 4):
        with LOCK:
            log["final_answer"] = "".join(pieces[: index + 4])
        time.sleep(0.05)
    with LOCK:
        input_tokens = len(message.split()) + sum(len(m["content"].split()) for _, m in hits[:5])
        output_tokens = len(answer.split())
        log.update(status="completed", completed_at=now(), final_answer=answer, metrics={
            "elapsed_seconds": round(time.monotonic() - started, 3), "input_tokens": input_tokens,
            "output_tokens": output_tokens, "total_tokens": input_tokens + output_tokens, "model_rounds": 1,
            "context_tokens": input_tokens, "context_limit_tokens": CONTEXT_LIMIT})
        return json.loads(json.dumps(log))


def files_state(chat):
    return {"chat_id": chat["id"], "attachments": chat.setdefault("attachments", []), "folder": chat.get("folder")}


def get_files(query, _body):
    if query.get("chat_id"):
        chat = find(CHATS, "id", query["chat_id"])
        if chat is None:
            raise ApiError(404, "Chat not found.")
    else:
        chat = find(CHATS, "id", ACTIVE_CHAT.get(ACTIVE["group"])) or create_chat(ACTIVE["group"])
    return files_state(chat)


def post_files(_query, body):
    chat = find(CHATS, "id", body.get("chat_id"))
    if chat is None:
        raise ApiError(404, "Chat not found.")
    state = files_state(chat)
    action = body.get("action")
    if action == "attach":
        size = len(base64.b64decode(body.get("content_base64") or ""))
        state["attachments"].append({"id": new_id(), "name": body.get("name") or "file", "size_bytes": size, "truncated": False})
    elif action == "detach":
        chat["attachments"] = [a for a in state["attachments"] if a["id"] != body.get("attachment_id")]
    elif action == "folder":
        chat["folder"] = {"path": body["path"], "read_only": bool(body.get("read_only"))} if body.get("path") else None
    else:
        raise ApiError(400, f"Unknown action: {action}")
    return files_state(chat)


# ---------------------------------------------------------------------------------------- routes
def status(_query, _body):
    return {"status": "ok", "version": "stand-in", "database": "memory", "databases": {"memory": "in-process"},
            "active_group": ACTIVE["group"],
            "counts": {"memories": len(MEMORIES), "flows": len(FLOWS), "blocks": len(BLOCKS),
                       "scripts": len(SCRIPTS), "plays": len(PLAYS), "chats": len(CHATS)}}


def list_chats(_query, _body):
    group = ACTIVE["group"]
    return {"chats": [chat_summary(c) for c in reversed(in_group(CHATS, group))], "active_chat_id": ACTIVE_CHAT.get(group)}


def post_chats(_query, _body):
    chat = create_chat(ACTIVE["group"])
    return {"chat": chat_summary(chat), "active_chat_id": chat["id"]}


def select_chat(_query, body):
    chat = find(CHATS, "id", body.get("id"), ACTIVE["group"])
    if chat is None:
        raise ApiError(404, "Chat not found.")
    ACTIVE_CHAT[ACTIVE["group"]] = chat["id"]
    return {"active_chat_id": chat["id"]}


def get_chat(chat_id):
    chat = find(CHATS, "id", chat_id)
    if chat is None:
        raise ApiError(404, "Chat not found.")
    return {"chat": chat_summary(chat), "logs": chat["logs"]}


def delete_chat(chat_id, _body):
    chat = find(CHATS, "id", chat_id)
    if chat is None:
        raise ApiError(404, "Chat not found.")
    CHATS.remove(chat)
    remaining = in_group(CHATS, chat["group_id"])
    ACTIVE_CHAT[chat["group_id"]] = remaining[-1]["id"] if remaining else None
    return {"deleted": chat_id, "active_chat_id": ACTIVE_CHAT[chat["group_id"]]}


def list_plays(query, _body):
    return {"programs": page(in_group(PLAYS, query.get("group_id") or ACTIVE["group"]), query)}


def save_play(_query, body):
    group = group_of(body)
    if not (body.get("name") or "").strip():
        raise ApiError(400, "A Play needs a name.")
    program = find(PLAYS, "id", body.get("id"), group) if body.get("id") else None
    if program is None:
        program = {"id": new_id(), "group_id": group}
        PLAYS.append(program)
    program.update(name=body["name"], source=body.get("source") or "", updated_at=now())
    return {"program": program}


def delete_record(rows, key, record_id, body):
    record = find(rows, key, record_id, body.get("group_id") or None)
    if record is None:
        raise ApiError(404, "Not found.")
    rows.remove(record)
    return {"deleted": record_id}


def delete_block(block_id, body):
    reply = delete_record(BLOCKS, "block_id", block_id, body)
    for block in BLOCKS:
        block["dependency_block_ids"] = [i for i in block["dependency_block_ids"] if i != block_id]
        if block.get("parent_block_id") == block_id:
            block["parent_block_id"] = None
    return reply


def preflight(_query, body):
    missing = [name for name in body.get("tools") or [] if name not in TOOLS]
    if missing:
        raise ApiError(400, "The backend lacks the tools: " + ", ".join(missing))
    return {"ok": True}


def import_script(_query, body):
    if not (body.get("name") or "").strip():
        return {"error": "A Script needs a name."}
    script = {"script_id": new_id(), "name": body["name"], "description": body.get("description") or "",
              "code": body.get("code") or "", "run_command": body.get("run_command") or "python {script_path}",
              "timeout": int(body.get("timeout") or 30), "enabled": False, "group_id": group_of(body),
              "updated_at": now()}
    SCRIPTS.append(script)
    return {"script_id": script["script_id"], "script": {k: v for k, v in script.items() if k != "code"}}


def switch_group(_query, body):
    group = (body.get("group") or "").strip()
    if not group:
        raise ApiError(400, "A stack needs a name.")
    if body.get("existing_only") and group not in GROUPS:
        raise ApiError(404, f"Stack '{group}' does not exist.")
    GROUPS.add(group)
    ACTIVE["group"] = group
    return {"group": group}


def list_stacks(_query, _body):
    return {"stacks": [{"name": g, "active": g == ACTIVE["group"], "memories": len(in_group(MEMORIES, g)),
                        "blocks": len(in_group(BLOCKS, g))} for g in sorted(GROUPS)]}


def link_options(query, _body):
    kind, group, text = query.get("kind"), query.get("group_id") or ACTIVE["group"], (query.get("q") or "").lower()
    sources = {"knowledge": (MEMORIES, "id", lambda r: r["name"] or r["content"][:60]),
               "flow": (FLOWS, "flow_id", lambda r: r["name"]),
               "script": (SCRIPTS, "script_id", lambda r: r["name"]),
               "block": (BLOCKS, "block_id", lambda r: r["scope"])}
    if kind not in sources:
        raise ApiError(400, f"Unknown link kind: {kind}")
    rows, key, title = sources[kind]
    options = [{"id": r[key], "title": title(r)} for r in in_group(rows, group) if r[key] != query.get("block_id")]
    matches = [o for o in options if text in o["title"].lower()]
    selected = set(query.get("selected_all") or [])
    return {"items": matches[:50], "has_more": len(matches) > 50,
            "selected": [o for o in options if o["id"] in selected]}


def list_profiles(_query, _body):
    return {"profiles": PROFILES}


def save_profile(_query, body):
    if not (body.get("name") or "").strip():
        raise ApiError(400, "A profile needs a name.")
    profile = find(PROFILES, "id", body.get("id")) if body.get("id") else None
    if profile is None:
        profile = {"id": new_id(), "is_default": False}
        PROFILES.append(profile)
    key = body.pop("api_key", "")
    profile.update({k: v for k, v in body.items() if k not in ("id", "is_default", "clear_api_key")})
    profile["has_api_key"] = bool(key) or (profile.get("has_api_key", False) and not body.get("clear_api_key"))
    return {"profile": profile}


def delete_profile(_query, body):
    profile = find(PROFILES, "id", body.get("id"))
    if profile is None or profile.get("is_default"):
        raise ApiError(404 if profile is None else 400, "Only a saved profile can be deleted.")
    PROFILES.remove(profile)
    for block in BLOCKS:
        if block.get("model_profile_id") == profile["id"]:
            block["model_profile_id"] = DEFAULT_PROFILE["id"]
    return {"deleted": profile["id"]}


ROUTES = {
    ("GET", "status"): status, ("POST", "tools/call"): lambda q, b: call_tool(b),
    ("GET", "chats"): list_chats, ("POST", "chats"): post_chats, ("POST", "chats/select"): select_chat,
    ("POST", "chat"): lambda q, b: chat_turn(b),
    ("GET", "chat/files"): get_files, ("POST", "chat/files"): post_files,
    ("GET", "plays/programs"): list_plays, ("POST", "plays/programs"): save_play,
    ("POST", "community/import/preflight"): preflight, ("POST", "community/import/script"): import_script,
    ("POST", "group"): switch_group, ("GET", "stacks"): list_stacks,
    ("GET", "block-link-options"): link_options,
    ("GET", "block-model-profiles"): list_profiles, ("POST", "block-model-profiles"): save_profile,
    ("POST", "block-model-profiles/delete"): delete_profile,
}
PREFIX_ROUTES = {
    ("GET", "chats/"): lambda rest, body: get_chat(rest),
    ("DELETE", "chats/"): delete_chat,
    ("DELETE", "plays/programs/"): lambda rest, body: delete_record(PLAYS, "id", rest, body),
    ("DELETE", "blocks/"): lambda rest, body: delete_block(rest, body),
}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def handle_any(self, method):
        url = urlparse(self.path)
        path = url.path.strip("/")
        raw_query = parse_qs(url.query)
        query = {k: v[-1] for k, v in raw_query.items()}
        query["selected_all"] = raw_query.get("selected", [])
        length = int(self.headers.get("Content-Length") or 0)
        try:
            body = json.loads(self.rfile.read(length) or b"{}") if length else {}
            if method == "POST" and path == "chat":
                reply = chat_turn(body)
            else:
                with LOCK:
                    reply = self.route(method, path, query, body)
                    reply = json.loads(json.dumps(reply))
            self.send(200, reply)
        except ApiError as error:
            self.send(error.status, {"error": str(error)})
        except (ValueError, TypeError, KeyError) as error:
            self.send(400, {"error": f"Bad request: {error}"})

    def route(self, method, path, query, body):
        if (method, path) in ROUTES:
            return ROUTES[(method, path)](query, body)
        for (route_method, prefix), handler in PREFIX_ROUTES.items():
            if method == route_method and path.startswith(prefix) and "/" not in path[len(prefix):]:
                return handler(unquote(path[len(prefix):]), body)
        raise ApiError(404, f"No such endpoint: {method} /{path}")

    def send(self, code, payload):
        data = json.dumps(payload).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.handle_any("GET")

    def do_POST(self):
        self.handle_any("POST")

    def do_DELETE(self):
        self.handle_any("DELETE")

    def log_message(self, fmt, *args):
        print(f"{self.command} {self.path} -> {args[1] if len(args) > 1 else ''}", flush=True)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, required=True)
    port = parser.parse_args().port
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print(f"Backend stand-in listening on http://127.0.0.1:{port}/", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
