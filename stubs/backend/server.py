"""Stand-in for the ZenbeRa Python backend, which cannot be had here.

A small HTTP server on 127.0.0.1:<--port>, Python 3 standard library only, with all state in memory.
It serves the endpoints the Windows app calls on this machine (status, workspace tools for memories
with their entities and facts, search, Flows with their versions, Blocks and Spaces; Scripts, Plays,
Cron jobs, chats, stacks with thread summaries and clusters, Community import, token usage, tools
and MCP settings, model tests, the tunnel, channels and Community sign-in verification) and computes
every reply from what was stored, run or checked. It is not a model: a chat turn answers from the
stored memories that match the message's words, and streams that answer into the chat's log record
in steps so that a poll sees it grow. Scripts run for real as subprocesses; a Play runs only the
lines the app itself writes (output.show and listen), and a scheduler thread starts due cron jobs.
The tunnel, the chat channels and the browser check of a Community sign-in stand for outside
services: they are plain state machines. BackendManager starts it like the real backend
(RAG_BACKEND_DIR=stubs/backend).
"""
import argparse
import ast
import base64
import json
import os
import re
import secrets
import shlex
import shutil
import socket
import subprocess
import sys
import tempfile
import threading
import time
import urllib.request
import uuid
import zoneinfo
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlparse

LOCK = threading.RLock()


ACTIVE = {"group": "main"}  # main() starts on the stack that the user's .env names
GROUPS = {"main"}
MEMORIES, FLOWS, BLOCKS, SCRIPTS, PLAYS, SPACES, CHATS = [], [], [], [], [], [], []
FLOW_VERSIONS = {}  # flow_id -> every saved version of that Flow, oldest first
SUMMARIES, CLUSTERS = [], []
CRON_JOBS, CRON_RUNS = [], []
RUNS = {}  # run_id -> {"stop": Event, "process": Popen or None} while a Script, Play or cron run goes on
PLAY_RUNS = {}  # run_id -> {"run_id", "status", "trace"}: the live trace of a Play run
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


def group_of(args, adds=False):
    """The call's stack; only a call that stores a record adds its stack to the stacks."""
    group = args.get("group_id") or (args.get("group_ids") or [None])[0] or ACTIVE["group"]
    if adds:
        GROUPS.add(group)
    return group


def find(rows, key, value, group=None):
    for row in rows:
        if row.get(key) == value and (group is None or row.get("group_id") == group):
            return row
    return None


def found(row, what):
    if row is None:
        raise ApiError(404, f"{what} not found.")
    return row


def in_group(rows, group):
    return [row for row in rows if row.get("group_id") == group]


# ----------------------------------------------------------------------------------------- tools
def get_episodes(args):
    groups = args.get("group_ids") or [ACTIVE["group"]]
    rows = [m for m in MEMORIES if m["group_id"] in groups]
    return {"episodes": page(rows, args)}


ENTITY_KEYS, FACT_KEYS = ("name", "kind", "summary"), ("source", "relation", "target", "fact")


def graph_rows(rows, keys):
    """The entities or facts typed into a memory, as strings; rows with no text are dropped."""
    rows = [{key: str(row.get(key) or "").strip() for key in keys} for row in rows or [] if isinstance(row, dict)]
    return [row for row in rows if any(row.values())]


def store_graph(memory, args):
    for key, keys in (("entities", ENTITY_KEYS), ("facts", FACT_KEYS)):
        if key in args:
            memory[key] = graph_rows(args[key], keys)


def thread_changed(memory):
    """A change to a memory marks the summary of its thread as needing an update."""
    for summary in SUMMARIES:
        if summary["group_id"] == memory["group_id"] and summary["thread"] == memory["thread"]:
            summary["dirty"] = True


def add_memory(args):
    memory = {"id": new_id(), "name": args.get("name") or "", "content": args.get("content") or "",
              "content_type": args.get("content_type") or "text", "thread": args.get("thread") or "default",
              "source_description": args.get("source_description") or "", "metadata": args.get("metadata") or {},
              "group_id": group_of(args, adds=True), "created_at": now(), "entities": [], "facts": []}
    if not memory["content"].strip():
        return {"error": "Memory content is empty."}
    store_graph(memory, args)
    MEMORIES.append(memory)
    thread_changed(memory)
    return {"message": "Memory saved.", "episode_id": memory["id"]}


def update_memory(args):
    memory = find(MEMORIES, "id", args.get("episode_id"))
    if memory is None:
        return {"error": "Memory not found."}
    thread_changed(memory)
    for key in ("name", "content", "content_type", "thread"):
        if args.get(key) is not None:
            memory[key] = args[key]
    store_graph(memory, args)
    thread_changed(memory)
    return {"message": "Memory updated.", "episode_id": memory["id"]}


def delete_episode(args):
    memory = find(MEMORIES, "id", args.get("episode_id"))
    if memory is None:
        return {"error": "Memory not found."}
    MEMORIES.remove(memory)
    thread_changed(memory)
    return {"message": "Memory deleted."}


def get_episode_entities(args):
    memories = [find(MEMORIES, "id", episode_id) for episode_id in args.get("episode_ids") or []]
    return {"episodes": {m["id"]: {"entities": m["entities"], "facts": m["facts"]} for m in memories if m}}


def list_flows(args):
    rows = [f for f in in_group(FLOWS, group_of(args)) if args.get("include_disabled") or f["enabled"]]
    return {"flows": page(rows, args)}


FLOW_FIELDS = ("name", "purpose", "procedure", "note", "enabled", "source")


def new_flow_version(flow, changes):
    """Every change of a Flow is a new version; the earlier ones are kept."""
    for key in FLOW_FIELDS:
        if changes.get(key) is not None:
            flow[key] = changes[key]
    flow["version"] += 1
    flow["updated_at"] = now()
    FLOW_VERSIONS.setdefault(flow["flow_id"], []).append(
        {"version": flow["version"], "saved_at": flow["updated_at"], **{key: flow.get(key, "") for key in FLOW_FIELDS}})
    return {"flow_id": flow["flow_id"], "version": flow["version"], "flow": flow}


def save_flow(args):
    group = group_of(args, adds=True)
    flow = find(FLOWS, "flow_id", args.get("flow_id"), group) if args.get("flow_id") else None
    if args.get("flow_id") and flow is None:
        return {"error": "Flow not found."}
    if not (args.get("name") or (flow or {}).get("name")):
        return {"error": "A Flow needs a name."}
    expected = args.get("expected_version")
    if flow is not None and expected is not None and int(expected) != flow["version"]:
        return {"error": f"The Flow was changed elsewhere (now version {flow['version']}); reload it before saving."}
    if flow is None:
        flow = {"flow_id": new_id(), "group_id": group, "version": 0, "enabled": True, "created_at": now()}
        FLOWS.append(flow)
    return new_flow_version(flow, args)


def find_flow(args):
    return found(find(FLOWS, "flow_id", args.get("flow_id"), group_of(args)), "Flow")


def list_flow_versions(args):
    flow = find_flow(args)
    return {"versions": [{**v, "current": v["version"] == flow["version"]} for v in reversed(FLOW_VERSIONS[flow["flow_id"]])]}


def restore_flow_version(args):
    flow = find_flow(args)
    old = find(FLOW_VERSIONS[flow["flow_id"]], "version", int(args.get("version") or 0))
    if old is None:
        return {"error": "No such version of this Flow."}
    return new_flow_version(flow, {**old, "source": args.get("source") or old.get("source")})


def set_flow_enabled(args):
    return new_flow_version(find_flow(args), {"enabled": bool(args.get("enabled")), "source": args.get("source")})


def delete_flow(args):
    flow = find(FLOWS, "flow_id", args.get("flow_id"), group_of(args))
    if flow is None:
        return {"error": "Flow not found."}
    FLOWS.remove(flow)
    FLOW_VERSIONS.pop(flow["flow_id"], None)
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
    parent = args.get("parent_block_id", block.get("parent_block_id"))
    dependencies = args.get("dependency_block_ids", block["dependency_block_ids"]) or []
    if parent == block["block_id"] or block["block_id"] in dependencies:
        raise ApiError(400, "A Block cannot link to itself.")
    for key in ("scope", "summary", "status", "parent_block_id", "model_profile_id"):
        if key in args:
            block[key] = args[key]
    for key in BLOCK_LISTS:
        if key in args:
            block[key] = list(dict.fromkeys(args[key] or []))
    block["updated_at"] = now()


def create_block(args):
    group = group_of(args, adds=True)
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


def create_script(args):
    return new_script(args, enabled=True)


def update_script(args):
    script = find(SCRIPTS, "script_id", args.get("script_id"), group_of(args))
    if script is None:
        return {"error": "Script not found."}
    if "name" in args and not (args.get("name") or "").strip():
        return {"error": "A Script needs a name."}
    for key in ("name", "description", "code", "run_command"):
        if args.get(key) is not None:
            script[key] = args[key]
    if args.get("timeout") is not None:
        script["timeout"] = int(args["timeout"])
    script["updated_at"] = now()
    return {"script_id": script["script_id"], "script": {k: v for k, v in script.items() if k != "code"}}


def set_script_enabled(args):
    script = find(SCRIPTS, "script_id", args.get("script_id"), group_of(args))
    if script is None:
        return {"error": "Script not found."}
    script["enabled"] = bool(args.get("enabled"))
    return {"script": script}


def list_spaces(args):
    group = group_of(args)
    main = {"id": "main", "name": "Main", "group_id": group, "blockIDs": [b["block_id"] for b in in_group(BLOCKS, group)]}
    return {"spaces": [main] + in_group(SPACES, group)}


def create_space(args):
    name = (args.get("name") or "").strip()
    if not name:
        return {"error": "A Space needs a name."}
    space = {"id": new_id(), "name": name, "group_id": group_of(args, adds=True), "blockIDs": []}
    SPACES.append(space)
    return {"space": space}


def find_space(args):
    if args.get("space_id") == "main":
        raise ApiError(400, "Main holds every Block of the stack and cannot be changed.")
    return found(find(SPACES, "id", args.get("space_id"), group_of(args)), "Space")


def update_space(args):
    space = find_space(args)
    if not (args.get("name") or "").strip():
        return {"error": "A Space needs a name."}
    space["name"] = args["name"].strip()
    return {"space": space}


def delete_space(args):
    SPACES.remove(find_space(args))
    return {"deleted": args["space_id"]}


def remove_block_from_space(args):
    space = find_space(args)
    space["blockIDs"] = [i for i in space["blockIDs"] if i != args.get("block_id")]
    return {"space": space}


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


def matching_graph(query, groups, key, keys):
    """The stored entities or facts of the stacks' memories that share words with the query."""
    wanted = words(query)
    scored = []
    for memory in MEMORIES:
        if memory["group_id"] not in groups:
            continue
        for index, row in enumerate(memory[key]):
            shared = wanted & words(" ".join(row[k] for k in keys))
            if shared:
                scored.append((round(len(shared) / len(wanted), 3), f"{memory['id']}:{key}:{index}", row))
    scored.sort(key=lambda hit: -hit[0])
    return scored


def search_memory_facts(args):
    groups = args.get("group_ids") or [ACTIVE["group"]]
    rows = [(score, {"id": m["id"], "type": "passage", "text": m["content"], "score": round(score, 3)})
            for score, m in matching_memories(args.get("query"), groups)]
    rows += [(score, {"id": row_id, "type": "fact", "manual": True, **row, "score": score})
             for score, row_id, row in matching_graph(args.get("query"), groups, "facts", FACT_KEYS)]
    rows.sort(key=lambda hit: -hit[0])
    return {"results": [row for _, row in rows[: int(args.get("k") or 10)]]}


def search_nodes(args):
    nodes = {}
    for score, row_id, row in matching_graph(args.get("query"), args.get("group_ids") or [ACTIVE["group"]], "entities", ENTITY_KEYS):
        nodes.setdefault(row["name"].lower(), {"id": row_id, **row, "score": score})
    return {"nodes": list(nodes.values())[: int(args.get("k") or 10)]}


# ---------------------------------------------------------------------------------------- stacks
STOP_WORDS = {"the", "and", "that", "this", "with", "from", "have", "will", "into", "when", "what", "your", "about"}


def summarize_thread(args):
    """One summary per memory thread of the stack, made from its memories' names and first lines."""
    group = group_of(args)
    threads = {}
    for memory in in_group(MEMORIES, group):
        threads.setdefault(memory["thread"], []).append(memory)
    SUMMARIES[:] = [s for s in SUMMARIES if s["group_id"] != group]
    for thread, memories in threads.items():
        lines = [(m["name"] or m["content"].strip().splitlines()[0])[:120] for m in memories]
        SUMMARIES.append({"group_id": group, "thread": thread, "episode_count": len(memories), "dirty": False,
                          "summary": f"{len(memories)} memor{'y' if len(memories) == 1 else 'ies'}: " + "; ".join(lines),
                          "updated_at": now()})
    return {"summaries": in_group(SUMMARIES, group), "count": len(threads)}


def build_clusters(args):
    """Clusters of the stack's memories: memories of one thread, or sharing two or more longer
    words, fall in one cluster; the cluster is named by the words most of its members share."""
    group = group_of(args)
    memories = in_group(MEMORIES, group)
    keys = [{w for w in words(m["name"] + " " + m["content"]) if len(w) > 3 and w not in STOP_WORDS} for m in memories]
    owner = list(range(len(memories)))

    def root(i):
        while owner[i] != i:
            i = owner[i]
        return i

    for i in range(len(memories)):
        for j in range(i + 1, len(memories)):
            if memories[i]["thread"] == memories[j]["thread"] or len(keys[i] & keys[j]) >= 2:
                owner[root(j)] = root(i)
    groups = {}
    for i in range(len(memories)):
        groups.setdefault(root(i), []).append(i)
    CLUSTERS[:] = [c for c in CLUSTERS if c["group_id"] != group]
    for members in groups.values():
        counts = {}
        for i in members:
            for word in keys[i]:
                counts[word] = counts.get(word, 0) + 1
        top = sorted(counts, key=lambda w: (-counts[w], w))[:3]
        CLUSTERS.append({"group_id": group, "name": ", ".join(top) or memories[members[0]]["thread"],
                         "summary": f"{len(members)} memor{'y' if len(members) == 1 else 'ies'} about " + (", ".join(top) or "one thread"),
                         "members": [memories[i]["name"] or memories[i]["id"] for i in members], "created_at": now()})
    return {"clusters": in_group(CLUSTERS, group)}


def stack_data(query, _body):
    group = query.get("group_id") or ACTIVE["group"]
    return {"summaries": in_group(SUMMARIES, group), "clusters": in_group(CLUSTERS, group)}


def clear_graph(args):
    """Removes the stacks' memories, Flows, summaries, clusters and Blocks and empties their Spaces;
    Scripts, Plays, cron jobs and chats stay."""
    cleared = {}
    for group in args.get("group_ids") or [ACTIVE["group"]]:
        for name, rows in (("memories", MEMORIES), ("flows", FLOWS), ("summaries", SUMMARIES),
                           ("clusters", CLUSTERS), ("blocks", BLOCKS)):
            gone = in_group(rows, group)
            rows[:] = [row for row in rows if row.get("group_id") != group]
            cleared[name] = cleared.get(name, 0) + len(gone)
            if rows is FLOWS:
                for flow in gone:
                    FLOW_VERSIONS.pop(flow["flow_id"], None)
        for space in in_group(SPACES, group):
            space["blockIDs"] = []
    return {"cleared": cleared}


def delete_stack(_query, body):
    """Removes the stack with its records, chats aside; when it was the active stack, another one
    becomes active."""
    group = body.get("group_id") or ""
    if group not in GROUPS:
        raise ApiError(404, f"Stack '{group}' does not exist.")
    clear_graph({"group_ids": [group]})
    for rows in (SPACES, SCRIPTS, PLAYS, CRON_JOBS, CRON_RUNS):
        rows[:] = [row for row in rows if row.get("group_id") != group]
    GROUPS.discard(group)
    if ACTIVE["group"] == group:
        ACTIVE["group"] = "main" if "main" in GROUPS or not GROUPS else sorted(GROUPS)[0]
        GROUPS.add(ACTIVE["group"])
    return {"deleted": group, "active_stack": ACTIVE["group"]}


TOOLS = {f.__name__: f for f in (get_episodes, add_memory, update_memory, delete_episode, get_episode_entities,
                                 list_flows, save_flow, list_flow_versions, restore_flow_version, set_flow_enabled,
                                 delete_flow, list_blocks, create_block, update_block, list_scripts, read_script,
                                 create_script, update_script, delete_script, set_script_enabled, list_spaces,
                                 create_space, update_space, delete_space, remove_block_from_space, search_nodes,
                                 search_memory_facts, summarize_thread, build_clusters, clear_graph)}


def call_tool(body):
    tool = TOOLS.get(body.get("name"))
    if tool is None:
        return {"error": f"Unknown tool: {body.get('name')}"}
    if not TOOL_ENABLED.get(body.get("name"), True):
        return {"error": f"The tool {body.get('name')} is turned off in Settings."}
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
    generating = time.monotonic()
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
            "context_tokens": input_tokens, "context_limit_tokens": CONTEXT_LIMIT,
            "model": dict(env_pairs()).get("RAG_LLM_MODEL") or "stand-in",
            "prompt_processing_seconds": round(generating - started, 3),
            "generation_seconds": round(time.monotonic() - generating, 3)})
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


# ------------------------------------------------------------------------------ scripts and plays
SUFFIXES = {"python": ".py", "python3": ".py", "py": ".py", "node": ".js", "bash": ".sh", "sh": ".sh",
            "pwsh": ".ps1", "powershell": ".ps1", "cmd": ".cmd"}


def start_run(run_id):
    with LOCK:
        if run_id in RUNS:
            raise ApiError(409, "A run with this id is already going on.")
        RUNS[run_id] = run = {"stop": threading.Event(), "process": None}
        return run


def stop_run(run_id):
    with LOCK:
        run = RUNS.get(run_id)
        if run is None:
            return False
        run["stop"].set()
        if run["process"] is not None and run["process"].poll() is None:
            run["process"].kill()
        return True


def run_script(script, args, run, events=True):
    """Runs a Script's stored code for real: the code goes to a temp file, run_command runs with
    {script_path} replaced (a leading python is this interpreter) and the args, within the Script's
    timeout. Called outside LOCK; a finished run fires the event jobs that listen to the Script."""
    started = time.monotonic()
    reply = {"ok": False, "cancelled": False, "return_code": -1, "stdout": "", "stderr": ""}
    if not script.get("enabled", True):
        reply["error"] = "The Script is disabled."
    else:
        parts = shlex.split(script.get("run_command") or "python {script_path}", posix=os.name != "nt")
        with tempfile.TemporaryDirectory() as folder:
            path = os.path.join(folder, "script" + SUFFIXES.get(os.path.basename(parts[0]).lower() if parts else "", ".txt"))
            with open(path, "w", encoding="utf-8") as file:
                file.write(script.get("code") or "")
            command = [part.replace("{script_path}", path) for part in parts] + [str(a) for a in args or []]
            if parts and parts[0].lower() in ("python", "python3", "py"):
                command[0] = sys.executable
            try:
                process = subprocess.Popen(command, cwd=folder, stdout=subprocess.PIPE, stderr=subprocess.PIPE,
                                           stdin=subprocess.DEVNULL, text=True, encoding="utf-8", errors="replace")
            except OSError as error:
                reply["error"] = f"The run command could not start: {error}"
            else:
                with LOCK:
                    run["process"] = process
                    if run["stop"].is_set():
                        process.kill()
                try:
                    reply["stdout"], reply["stderr"] = process.communicate(timeout=int(script.get("timeout") or 30))
                except subprocess.TimeoutExpired:
                    process.kill()
                    reply["stdout"], reply["stderr"] = process.communicate()
                    reply["error"] = f"The Script timed out after {script.get('timeout')} s."
                reply["return_code"] = process.returncode
                reply["cancelled"] = run["stop"].is_set()
                reply["ok"] = process.returncode == 0 and not reply["cancelled"] and "error" not in reply
                if reply["cancelled"]:
                    reply["error"] = "The run was stopped."
                elif not reply["ok"] and "error" not in reply:
                    reply["error"] = f"The Script exited with code {process.returncode}."
    reply["elapsed_seconds"] = round(time.monotonic() - started, 3)
    if events and not reply["cancelled"] and "disabled" not in reply.get("error", ""):
        script_event(script, reply)
    return reply


def post_script_run(_query, body):
    with LOCK:
        script = find(SCRIPTS, "script_id", body.get("script_id"), group_of(body))
        if script is None:
            raise ApiError(404, "Script not found.")
        script = dict(script)
    run_id = body.get("run_id") or new_id()
    run = start_run(run_id)
    try:
        return run_script(script, body.get("args") or [], run)
    finally:
        with LOCK:
            RUNS.pop(run_id, None)


def listened_script(source):
    """The Script id of a Play whose first line is name = listen("<script_id>"), else None."""
    lines = [line.strip() for line in (source or "").splitlines() if line.strip() and not line.strip().startswith("#")]
    match = re.fullmatch(r"\w+\s*=\s*listen\((.*)\)", lines[0]) if lines else None
    try:
        value = ast.literal_eval(match.group(1)) if match else None
    except (ValueError, SyntaxError):
        return None
    return value if isinstance(value, str) else None


def run_play(code, group, run_id, run, timeout=300, event=None):
    """Runs the forms of a Play that the app writes, line by line: output.show(<string literal>) and
    name = listen("<script_id>"), which runs that Script (an event run takes the Script run that
    triggered it for its first listen line instead). Any other line ends the run with an error step."""
    started = time.monotonic()
    trace, output, error, cancelled, steps = [], [], None, False, 0
    with LOCK:
        PLAY_RUNS[run_id] = {"run_id": run_id, "group_id": group, "status": "running", "trace": trace}
    for number, line in enumerate((code or "").splitlines(), 1):
        text = line.strip()
        if not text or text.startswith("#"):
            continue
        if run["stop"].is_set():
            cancelled = True
            break
        if time.monotonic() - started > timeout:
            error = f"The Play timed out after {timeout} s."
            break
        step = {"title": f"Line {number}: {text[:80]}", "status": "running", "elapsed_seconds": 0}
        with LOCK:
            trace.append(step)
        step_started = time.monotonic()
        show = re.fullmatch(r"output\.show\((.*)\)", text)
        listen = re.fullmatch(r"\w+\s*=\s*listen\((.*)\)", text)
        try:
            value = ast.literal_eval((show or listen).group(1)) if show or listen else None
        except (ValueError, SyntaxError):
            value = None
        result = {"status": "completed"}
        if show and isinstance(value, str):
            output.append(value)
            result["output"] = value
        elif listen and isinstance(value, str):
            if event is not None and event[0] == value:
                reply, event = event[1], None
            else:
                with LOCK:
                    script = find(SCRIPTS, "script_id", value, group)
                    script = dict(script) if script else None
                reply = run_script(script, [], run, events=event is None) if script else {"ok": False, "error": f"Script {value} not found."}
            if reply.get("ok"):
                result["output"] = reply.get("stdout", "")
            else:
                result.update(status="cancelled" if reply.get("cancelled") else "failed", error=reply.get("error", ""))
        else:
            result.update(status="failed", error=f"The backend stand-in does not run this line: {text}")
        with LOCK:
            step.update(result, elapsed_seconds=round(time.monotonic() - step_started, 3))
        steps += 1
        if result["status"] != "completed":
            cancelled = result["status"] == "cancelled"
            error = None if cancelled else result["error"]
            break
    reply = {"ok": error is None and not cancelled, "cancelled": cancelled,
             "elapsed_seconds": round(time.monotonic() - started, 3), "steps": steps,
             "output": "\n".join(output), "trace": trace}
    if error:
        reply["error"] = error
    with LOCK:
        PLAY_RUNS[run_id]["status"] = "cancelled" if cancelled else "completed" if reply["ok"] else "failed"
    return json.loads(json.dumps(reply))


def post_play_run(_query, body):
    group = group_of(body)
    run_id = body.get("run_id") or new_id()
    run = start_run(run_id)
    try:
        return run_play(body.get("code"), group, run_id, run, int(body.get("timeout_seconds") or 300))
    finally:
        with LOCK:
            RUNS.pop(run_id, None)


def get_play_run(query, _body, run_id):
    record = PLAY_RUNS.get(run_id)
    if record is None or record["group_id"] != (query.get("group_id") or record["group_id"]):
        raise ApiError(404, "No such Play run.")
    return record


# ------------------------------------------------------------------------------------- cron jobs
FIELD_RANGES = ((0, 59), (0, 23), (1, 31), (1, 12), (0, 7))


def cron_fields(expression):
    """The five fields of a cron expression (minute hour day month weekday) as sets of numbers;
    each field takes *, numbers, a-b ranges, /steps and comma lists. Sunday is 0 or 7."""
    parts = (expression or "").split()
    if len(parts) != 5:
        raise ApiError(400, "A cron schedule needs five fields: minute hour day month weekday.")
    fields = []
    for part, (low, high) in zip(parts, FIELD_RANGES):
        values = set()
        for item in part.split(","):
            match = re.fullmatch(r"(\*|(\d+)(?:-(\d+))?)(?:/(\d+))?", item)
            if not match:
                raise ApiError(400, f"Cannot read the cron field '{part}'.")
            start, end = (low, high) if match.group(1) == "*" else (int(match.group(2)), int(match.group(3) or match.group(2)))
            step = int(match.group(4) or 1)
            if match.group(4) and not match.group(3) and match.group(1) != "*":
                end = high
            if not low <= start <= end <= high or step < 1:
                raise ApiError(400, f"The cron field '{part}' is out of range {low}-{high}.")
            values.update(range(start, end + 1, step))
        fields.append(values)
    fields[4] = {day % 7 for day in fields[4]}
    return fields, parts[2] != "*", parts[4] != "*"


def job_zone(job):
    """The job's time zone; where the zone data is missing (Windows without tzdata) UTC stands in."""
    try:
        return zoneinfo.ZoneInfo(job.get("timezone") or "UTC"), ""
    except (zoneinfo.ZoneInfoNotFoundError, ValueError):
        if zoneinfo.available_timezones():
            raise ApiError(400, f"Unknown time zone: {job.get('timezone')}")
        return timezone.utc, f"No time zone data for {job.get('timezone')}: the schedule runs in UTC"


def next_run(job, after):
    """The first minute after `after` that the job's cron expression matches, in its time zone."""
    (minutes, hours, days, months, weekdays), day_set, weekday_set = cron_fields(job["cron_expression"])
    zone, _ = job_zone(job)
    local = after.astimezone(zone)
    for offset in range(0, 366 * 5):
        day = (local + timedelta(days=offset)).date()
        day_match = day.day in days, (day.weekday() + 1) % 7 in weekdays
        if day.month not in months or not (any(day_match) if day_set and weekday_set else all(day_match)):
            continue
        for hour in sorted(hours):
            for minute in sorted(minutes):
                moment = datetime(day.year, day.month, day.day, hour, minute, tzinfo=zone)
                if moment > local:
                    return moment
    return None


def schedule(job):
    job.pop("due_at", None)
    if job["enabled"] and job["trigger_mode"] == "schedule":
        moment = next_run(job, datetime.now(timezone.utc))
        if moment is not None:
            job["due_at"] = moment.isoformat()


def target_of(job):
    rows, key = (SCRIPTS, "script_id") if job["target_type"] == "script" else (PLAYS, "id")
    return find(rows, key, job["target_id"], job["group_id"])


def job_row(job):
    target = target_of(job)
    listening = job["enabled"] and job["trigger_mode"] == "event"
    running = bool(job.get("active_run_id"))
    _, zone_note = job_zone(job)
    return {**{k: v for k, v in job.items() if k != "due_at"}, "target_name": (target or {}).get("name", ""),
            "next_run_at": job.get("due_at", ""), "is_running": running,
            "listener": {"status": "listening" if listening else "stopped"},
            "progress_label": ("Stopping…" if job.get("is_stopping") else "Running…") if running else zone_note}


def read_job(body):
    job = {"name": (body.get("name") or "").strip(), "target_type": body.get("target_type") or "script",
           "target_id": body.get("target_id") or "", "trigger_mode": body.get("trigger_mode") or "schedule",
           "keep_active": bool(body.get("keep_active")), "cron_expression": (body.get("cron_expression") or "").strip(),
           "timezone": (body.get("timezone") or "UTC").strip(), "enabled": bool(body.get("enabled", True)),
           "args": [str(a) for a in body.get("args") or []], "group_id": group_of(body, adds=True)}
    if not job["name"]:
        raise ApiError(400, "A cron job needs a name.")
    if job["target_type"] not in ("script", "ragscript"):
        raise ApiError(400, "The target must be a Script or a Play.")
    target = target_of(job)
    if target is None:
        raise ApiError(404, "The job's Script or Play does not exist in this stack.")
    if job["trigger_mode"] == "event":
        if job["target_type"] != "ragscript" or listened_script(target.get("source")) is None:
            raise ApiError(400, "An event job needs a Play whose first line listens to a Script.")
    else:
        job["trigger_mode"] = "schedule"
        cron_fields(job["cron_expression"])
    job_zone(job)
    return job


def find_job(job_id, group):
    return found(find(CRON_JOBS, "job_id", job_id, group), "Cron job")


def list_jobs(query, _body):
    return {"jobs": [job_row(j) for j in in_group(CRON_JOBS, query.get("group_id") or ACTIVE["group"])]}


def save_job(_query, body, job_id=None):
    values = read_job(body)
    if job_id:
        job = find_job(job_id, values["group_id"])
        job.update(values, updated_at=now())
    else:
        job = {"job_id": new_id(), **values, "last_status": "Never run", "last_run_at": "", "active_run_id": "",
               "is_stopping": False, "created_at": now()}
        CRON_JOBS.append(job)
    schedule(job)
    return {"job": job_row(job)}


def set_job_enabled(_query, body, job_id):
    job = find_job(job_id, group_of(body))
    job["enabled"] = bool(body.get("enabled"))
    schedule(job)
    return {"job": job_row(job)}


def delete_job(_query, body, job_id):
    job = find_job(job_id, group_of(body))
    CRON_JOBS.remove(job)
    stop_run(job.get("active_run_id") or "")
    return {"deleted": job_id}


def run_job(job_id, group, run_id, trigger, event=None):
    """One run of a cron job through the Script and Play runners, recorded in the run history.
    Called outside LOCK; it blocks until the run ends."""
    with LOCK:
        job = find_job(job_id, group)
        if job.get("active_run_id"):
            raise ApiError(409, "The job is already running.")
        target = target_of(job)
        if target is None:
            raise ApiError(404, "The job's Script or Play no longer exists.")
        run = start_run(run_id)
        record = {"run_id": run_id, "job_id": job_id, "group_id": group, "trigger_source": trigger,
                  "started_at": now(), "completed_at": None, "status": "running", "output": "", "error": "", "result": None}
        CRON_RUNS.append(record)
        job.update(active_run_id=run_id, is_stopping=False, last_run_at=record["started_at"])
        target, args = dict(target), list(job["args"])
    try:
        if job["target_type"] == "script":
            result = run_script(target, args, run)
            output, error = result["stdout"], "\n".join(t for t in (result.get("error"), result["stderr"]) if t)
        else:
            result = run_play(target.get("source"), group, run_id, run, event=event)
            output, error = result["output"], result.get("error", "")
    finally:
        with LOCK:
            RUNS.pop(run_id, None)
    with LOCK:
        status = "cancelled" if result.get("cancelled") else "completed" if result.get("ok") else "failed"
        record.update(status=status, completed_at=now(), output=output, error=error, result=result)
        job.update(active_run_id="", is_stopping=False, last_status=status)
        if job in CRON_JOBS:
            schedule(job)
        return json.loads(json.dumps(record))


def post_job_run(_query, body, job_id):
    return run_job(job_id, group_of(body), body.get("run_id") or new_id(), "manual")


def stop_job(_query, body, job_id):
    job = find_job(job_id, group_of(body))
    run_id = body.get("run_id") or job.get("active_run_id")
    stopping = bool(run_id) and run_id == job.get("active_run_id") and stop_run(run_id)
    job["is_stopping"] = job.get("is_stopping") or stopping
    return {"stopping": stopping}


def run_rows(query, job_id=None):
    """The stack's cron runs, newest first; a run of a deleted job has no job_name."""
    jobs = {j["job_id"]: j["name"] for j in CRON_JOBS}
    return [{**r, **({"job_name": jobs[r["job_id"]]} if r["job_id"] in jobs else {})} for r in reversed(CRON_RUNS)
            if r["group_id"] == (query.get("group_id") or ACTIVE["group"]) and job_id in (None, r["job_id"])]


def get_cron_run(query, _body, run_id):
    rows = [r for r in run_rows(query) if r["run_id"] == run_id]
    if not rows:
        raise ApiError(404, "Cron run not found.")
    return {"run": rows[0]}


def script_event(script, reply):
    """A finished Script run starts each enabled event job whose Play listens to that Script."""
    with LOCK:
        jobs = [j for j in CRON_JOBS if j["enabled"] and j["trigger_mode"] == "event" and not j.get("active_run_id")
                and listened_script((target_of(j) or {}).get("source")) == script["script_id"]]
    for job in jobs:
        threading.Thread(target=background_run, args=(job, "event", (script["script_id"], reply)), daemon=True).start()


def background_run(job, trigger, event=None):
    try:
        run_job(job["job_id"], job["group_id"], new_id(), trigger, event)
    except ApiError as error:
        print(f"Cron job {job['job_id']} did not run: {error}", flush=True)


def scheduler():
    """Starts each enabled schedule-mode job whose next run is due."""
    while True:
        time.sleep(1)
        with LOCK:
            moment = datetime.now(timezone.utc)
            due = [j for j in CRON_JOBS if j.get("due_at") and datetime.fromisoformat(j["due_at"]) <= moment
                   and not j.get("active_run_id")]
            for job in due:
                schedule(job)
        for job in due:
            threading.Thread(target=background_run, args=(job, "schedule"), daemon=True).start()


# ------------------------------------------------------------------- status, settings and tools
def env_pairs():
    """The KEY=value lines of the user's .rag-terminal/.env, which the app's Settings page writes;
    a double-quoted value is a JSON string."""
    pairs = []
    try:
        with open(os.path.join(os.path.expanduser("~"), ".rag-terminal", ".env"), encoding="utf-8") as file:
            for line in file:
                key, sep, value = line.strip().partition("=")
                if not sep or key.startswith("#"):
                    continue
                value = value.strip()
                if len(value) >= 2 and value[0] == value[-1] == '"':
                    try:
                        value = json.loads(value)
                    except ValueError:
                        value = value[1:-1]
                pairs.append((key.strip().upper(), value))
    except OSError:
        pass
    return pairs


def reachable(url, seconds=2):
    """Whether a TCP connection to the URL's host and port succeeds in time, and why not."""
    parsed = urlparse(url or "")
    if parsed.scheme not in ("http", "https") or not parsed.hostname:
        return False, f"'{url}' is not a well-formed http(s) URL."
    try:
        port = parsed.port or (443 if parsed.scheme == "https" else 80)
        socket.create_connection((parsed.hostname, port), timeout=seconds).close()
        return True, ""
    except (OSError, ValueError) as error:
        return False, f"Could not reach {parsed.hostname}:{parsed.port or ''}: {error}"


def model_listed(base, model):
    """Whether an OpenAI-compatible endpoint lists the model under GET models; None when it cannot tell."""
    try:
        with urllib.request.urlopen(base.rstrip("/") + "/models", timeout=2) as reply:
            return model in [row.get("id") for row in json.load(reply).get("data", [])]
    except (OSError, ValueError, AttributeError):
        return None


def status(_query, _body):
    env = dict(env_pairs())
    api = env.get("RAG_LLM_API") or "openai"
    base = env.get("RAG_ANTHROPIC_BASE_URL" if api == "anthropic" else "RAG_OPENAI_BASE_URL")
    llm = {"provider": api, "reachable": bool(base) and reachable(base)[0]}
    if env.get("RAG_LLM_MODEL"):
        llm["model"] = env["RAG_LLM_MODEL"]
        llm["model_listed"] = model_listed(base, llm["model"]) if llm["reachable"] and api == "openai" else None
    with LOCK:
        return {"status": "ok", "version": "stand-in", "database": "memory", "databases": {"memory": "in-process"},
                "active_group": ACTIVE["group"], "llm": llm,
                "embedding": {"model": env.get("RAG_EMBED_MODEL") or "hash", "dim": None},
                "reranking": {"enabled": env.get("RAG_RERANK_ENABLED", "").lower() == "true",
                              "provider": env.get("RAG_RERANK_PROVIDER", ""), "model": env.get("RAG_RERANK_MODEL", ""),
                              "candidates": int(env.get("RAG_RERANK_CANDIDATES") or 0)},
                "extraction_mode": env.get("RAG_EXTRACTION") or "auto",
                "data_dir": os.path.expanduser(env.get("RAG_DATA_DIR") or "~/.rag-terminal/data"),
                "counts": {"memories": len(MEMORIES), "flows": len(FLOWS), "blocks": len(BLOCKS),
                           "scripts": len(SCRIPTS), "plays": len(PLAYS), "chats": len(CHATS)}}


TOOL_ENABLED = {}  # tool name -> False once Settings turned it off
TOOL_CATEGORIES = (("episode", "Memories"), ("memory", "Memories"), ("flow", "Flows"), ("block", "Blocks"),
                   ("script", "Scripts"), ("space", "Spaces"), ("search", "Search"), ("thread", "Stacks"),
                   ("cluster", "Stacks"), ("graph", "Stacks"))


def list_tools(_query=None, _body=None):
    return {"tools": [{"name": name, "display_name": name.replace("_", " ").capitalize(),
                       "description": (tool.__doc__ or name.replace("_", " ").capitalize() + ".").strip().splitlines()[0],
                       "category": next((c for word, c in TOOL_CATEGORIES if word in name), "Other"),
                       "source": "zenbera", "enabled": TOOL_ENABLED.get(name, True)} for name, tool in TOOLS.items()]}


def tool_settings(_query, body):
    updates = body.get("updates") or {}
    unknown = [name for name in updates if name not in TOOLS]
    if unknown:
        raise ApiError(400, "Unknown tools: " + ", ".join(unknown))
    TOOL_ENABLED.update({name: bool(enabled) for name, enabled in updates.items()})
    return list_tools()


MCP_SERVERS = []


def mcp_config(_query, body):
    """Stores the MCP servers and checks each: a stdio command is found on PATH, an http or sse URL
    takes a TCP connection. The stand-in speaks no MCP, so no server lists tools."""
    servers = [s for s in body.get("servers") or [] if isinstance(s, dict)]
    rows = []
    for server in servers:
        row = {"name": server.get("name") or "", "reachable": False, "tool_count": 0, "error_stage": "", "error": ""}
        command = shlex.split(server.get("command") or "", posix=os.name != "nt")
        if not server.get("enabled", True):
            row.update(error_stage="config", error="The server is turned off.")
        elif server.get("transport") == "stdio":
            if command and shutil.which(command[0]):
                row["reachable"] = True
            else:
                row.update(error_stage="start", error=f"The command '{command[0] if command else ''}' is not on PATH.")
        else:
            row["reachable"], row["error"] = reachable(server.get("url"))
            row["error_stage"] = "" if row["reachable"] else "connect"
        rows.append(row)
    with LOCK:
        MCP_SERVERS[:] = servers
        enabled = sum(1 for name in TOOLS if TOOL_ENABLED.get(name, True))
    return {"servers": rows, "model_tool_count": enabled}


STAGE_PREFIXES = {"chat": "RAG_LLM_", "flow": "RAG_FLOW_LLM_", "context": "RAG_CONTEXT_LLM_",
                  "trimmer": "RAG_TRIMMER_LLM_", "embedding": "RAG_EMBED_"}


def test_model_settings(_query, body):
    """Checks a Settings section's unsaved values: the model is named and the base URL is well formed
    and takes a TCP connection; the local provider needs no endpoint."""
    stage, env = body.get("stage"), {k.upper(): str(v) for k, v in (body.get("environment") or {}).items()}
    if stage not in STAGE_PREFIXES:
        raise ApiError(400, f"Unknown stage: {stage}")
    prefix = STAGE_PREFIXES[stage]
    api = env.get(prefix + ("PROVIDER" if stage == "embedding" else "API")) or "openai"
    model = env.get(prefix + "MODEL", "").strip()
    base = env.get(prefix + "BASE_URL")
    if stage == "chat":
        base = env.get("RAG_ANTHROPIC_BASE_URL" if api == "anthropic" else "RAG_OPENAI_BASE_URL")
    if not model:
        return {"ok": False, "message": "No model is named."}
    if api == "local":
        return {"ok": True, "message": f"The local {model} model needs no endpoint."}
    if not base:
        return {"ok": False, "message": "No base URL is set."}
    ok, why = reachable(base)
    return {"ok": ok, "message": f"{base} answers; model {model} is named." if ok else why}


# ------------------------------------------------------------------------------------ the tunnel
TUNNEL = {"executable": "", "tunnel_id": "", "organization_id": "", "api_key": "", "active": False,
          "status": "Not configured."}
TUNNEL_ACTIONS = []


def tunnel_state(_query=None, _body=None):
    return {"settings": {key: TUNNEL[key] for key in ("executable", "tunnel_id", "organization_id")},
            "active": TUNNEL["active"], "status": TUNNEL["status"], "has_api_key": bool(TUNNEL["api_key"]),
            "secret_warning": "The API key is kept in the backend's memory only; set it again after a restart."
            if TUNNEL["api_key"] else ""}


def tunnel_action(action):
    """The tunnel relays tools to a remote service that cannot be had: configuring, starting and
    stopping it only change its state, and each is recorded with its arguments and result."""
    def handler(_query, body):
        started = time.monotonic()
        entry = {"id": len(TUNNEL_ACTIONS) + 1, "tool_name": f"tunnel_{action}", "started_at": now(),
                 "arguments": {**{k: v for k, v in body.items() if k != "api_key"}, "api_key_given": bool(body.get("api_key"))}}
        if action != "stop":
            for key in ("executable", "tunnel_id", "organization_id"):
                if key in body:
                    TUNNEL[key] = str(body[key] or "").strip()
            if body.get("api_key"):
                TUNNEL["api_key"] = body["api_key"]
        missing = [label for label, ok in (("an executable that exists", os.path.isfile(TUNNEL["executable"]) or shutil.which(TUNNEL["executable"] or "-")),
                                           ("a tunnel id", TUNNEL["tunnel_id"]), ("an organization id", TUNNEL["organization_id"]),
                                           ("an API key", TUNNEL["api_key"])) if not ok]
        if action == "start":
            TUNNEL["active"] = not missing
            TUNNEL["status"] = "Active." if not missing else "Cannot start: set " + ", ".join(missing) + "."
        elif action == "stop":
            TUNNEL.update(active=False, status="Stopped.")
        elif not TUNNEL["active"]:
            TUNNEL["status"] = "Ready to start." if not missing else "Not configured: set " + ", ".join(missing) + "."
        reply = tunnel_state()
        entry.update(status="failed" if action == "start" and missing else "completed", completed_at=now(),
                     elapsed_seconds=round(time.monotonic() - started, 3), result=reply)
        TUNNEL_ACTIONS.append(entry)
        return reply
    return handler


def tunnel_history(query, _body):
    before = int(query.get("before") or len(TUNNEL_ACTIONS) + 1)
    older = [e for e in reversed(TUNNEL_ACTIONS) if e["id"] < before]
    entries = older[: max(int(query.get("limit") or 50), 1)]
    reply = {"total": len(TUNNEL_ACTIONS), "entries": [{k: e[k] for k in ("id", "tool_name", "status", "started_at", "elapsed_seconds")} for e in entries]}
    if len(older) > len(entries):
        reply["next_before"] = entries[-1]["id"]
    return reply


def tunnel_entry(_query, _body, entry_id):
    return found(find(TUNNEL_ACTIONS, "id", int(entry_id) if entry_id.isdigit() else None), "Tunnel action")


# ----------------------------------------------------------------------------------------- usage
def token_usage(query, _body):
    """Sums the stored chat turns' metrics, of all chats or of one, with one chat stage per model; the
    stand-in's token counts are estimated from words, so every request counts as estimated."""
    chats = [found(find(CHATS, "id", query["chat_id"]), "Chat")] if query.get("chat_id") else CHATS

    def usage():
        return {"input_tokens": 0, "output_tokens": 0, "total_tokens": 0, "request_count": 0,
                "prompt_processing_seconds": 0.0, "generation_seconds": 0.0, "prompt_rate_estimated": True,
                "generation_rate_estimated": True, "reported_usage_requests": 0, "estimated_usage_requests": 0}

    def turns():
        return {"chat_count": 0, "turn_count": 0, "tracked_turn_count": 0, "legacy_turn_count": 0}

    totals, stages, summaries = {**usage(), **turns()}, {}, {}
    for chat in chats:
        models = set()
        for log in chat["logs"]:
            metrics = log.get("metrics") or {}
            model = metrics.get("model") or "stand-in"
            models.add(model)
            for row in (totals, summaries.setdefault(model, turns())):
                row["turn_count"] += 1
                row["tracked_turn_count" if metrics else "legacy_turn_count"] += 1
            if not metrics:
                continue
            for row in (totals, stages.setdefault(model, {"stage_id": "chat", "title": "Chat model", "model": model, **usage()})):
                for key in ("input_tokens", "output_tokens", "total_tokens"):
                    row[key] += int(metrics.get(key) or 0)
                row["request_count"] += int(metrics.get("model_rounds") or 0)
                row["estimated_usage_requests"] += int(metrics.get("model_rounds") or 0)
                for key in ("prompt_processing_seconds", "generation_seconds"):
                    row[key] = round(row[key] + float(metrics.get(key) or 0), 3)
        totals["chat_count"] += bool(chat["logs"])
        for model in models:
            summaries[model]["chat_count"] += 1
    return {**totals, "models": sorted(stages), "stages": list(stages.values()), "model_summaries": summaries}


# -------------------------------------------------------------------------------------- channels
CHANNELS = {name: {"status": "disconnected", "detail": "", "settings": {}, "api_hash": ""} for name in ("whatsapp", "telegram")}
CHANNEL_PERMISSIONS = {"send_enabled": False}


def support_installed(channel):
    node = channel["settings"].get("node_path")
    return bool(node) and bool(os.path.isfile(node) or shutil.which(node))


def channels_report(_query=None, _body=None):
    """WhatsApp and Telegram cannot be had: each channel is a plain state machine over its settings."""
    return {"send_enabled": CHANNEL_PERMISSIONS["send_enabled"], "channels": [
        {"channel": name, "status": c["status"], "detail": c["detail"],
         "settings": {**c["settings"], "has_api_hash": bool(c["api_hash"])}, "support_installed": support_installed(c)}
        for name, c in CHANNELS.items()]}


def channel_action(_query, body, name, action):
    channel = CHANNELS.get(name)
    if channel is None:
        raise ApiError(404, f"Unknown channel: {name}")
    if body.get("node_path"):
        channel["settings"]["node_path"] = body["node_path"].strip()
    installed = support_installed(channel)
    if action == "setup":
        channel["detail"] = "Support is installed." if installed else f"Node.js was not found at '{body.get('node_path')}'."
    elif action == "connect" and name == "whatsapp":
        if not installed:
            raise ApiError(400, "Install WhatsApp support first: Node.js was not found.")
        channel.update(status="connected", detail="Linked.")
    elif action == "connect":
        channel["settings"]["api_id"] = str(body.get("api_id") or "").strip() or channel["settings"].get("api_id", "")
        channel["api_hash"] = str(body.get("api_hash") or "").strip() or channel["api_hash"]
        if not channel["settings"]["api_id"] or not channel["api_hash"]:
            raise ApiError(400, "Telegram needs an API id and an API hash.")
        channel.update(status="password_required", detail="Enter the account's two-step verification password.")
    elif action == "password" and name == "telegram":
        if channel["status"] != "password_required" or not body.get("password"):
            raise ApiError(400, "No password is awaited, or the password is empty.")
        channel.update(status="connected", detail="Signed in.")
    elif action == "disconnect":
        channel.update(status="disconnected", detail="")
        if body.get("forget"):
            channel.update(settings={}, api_hash="")
    else:
        raise ApiError(404, f"No such endpoint: POST /channels/{name}/{action}")
    return channels_report()


def channel_permissions(_query, body):
    CHANNEL_PERMISSIONS["send_enabled"] = bool(body.get("send_enabled"))
    return channels_report()


# -------------------------------------------------------------------------- Community sign-in
VERIFICATIONS = {}


def start_verification(_query, body):
    """The browser check of a Community sign-in is a service that cannot be had: the first poll of a
    session completes it with a fresh random token, until it expires or is cancelled."""
    if body.get("action") not in ("login", "signup"):
        raise ApiError(400, "The action must be login or signup.")
    verification_id = new_id()
    expires = datetime.now(timezone.utc) + timedelta(minutes=5)
    VERIFICATIONS[verification_id] = {"expires": expires, "token": None, "cancelled": False}
    return {"verification_id": verification_id, "expires_at": expires.isoformat(),
            "url": f"https://studio.brivedex.example/auth-verify.html?id={verification_id}"}


def verification_result(_query, body):
    session = found(VERIFICATIONS.get(body.get("verification_id")), "Verification")
    if session["cancelled"] or datetime.now(timezone.utc) > session["expires"]:
        return {"status": "expired"}
    session["token"] = session["token"] or secrets.token_urlsafe(32)
    return {"status": "complete", "token": session["token"]}


def cancel_verification(_query, body):
    session = VERIFICATIONS.get(body.get("verification_id"))
    if session is not None:
        session["cancelled"] = True
    return {"cancelled": session is not None}


# ---------------------------------------------------------------------------------------- routes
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


def save_play(_query, body, program_id=None):
    group = group_of(body, adds=True)
    if not (body.get("name") or "").strip():
        raise ApiError(400, "A Play needs a name.")
    program = find(PLAYS, "id", program_id, group) if program_id else None
    if program_id and program is None:
        raise ApiError(404, "Play not found.")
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
    for space in SPACES:
        space["blockIDs"] = [i for i in space["blockIDs"] if i != block_id]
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
    return new_script(body, enabled=False)


def new_script(body, enabled):
    """A Script made in the app starts enabled; one imported from a Community pack starts disabled."""
    if not (body.get("name") or "").strip():
        return {"error": "A Script needs a name."}
    script = {"script_id": new_id(), "name": body["name"], "description": body.get("description") or "",
              "code": body.get("code") or "", "run_command": body.get("run_command") or "python {script_path}",
              "timeout": int(body.get("timeout") or 30), "enabled": enabled, "group_id": group_of(body, adds=True),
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
    if body.get("id") and profile is None:
        raise ApiError(404, "Profile not found.")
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
    ("POST", "scripts/run"): post_script_run, ("POST", "scripts/stop"): lambda q, b: {"stopping": stop_run(b.get("run_id"))},
    ("POST", "plays/run"): post_play_run, ("POST", "plays/stop"): lambda q, b: {"stopping": stop_run(b.get("run_id"))},
    ("GET", "cron/jobs"): list_jobs, ("POST", "cron/jobs"): save_job,
    ("GET", "cron/runs"): lambda q, b: {"runs": page(run_rows(q), q, 50)},
    ("GET", "stacks/data"): stack_data, ("POST", "stacks/delete"): delete_stack,
    ("GET", "tools"): list_tools, ("POST", "tools/settings"): tool_settings, ("POST", "mcp/config"): mcp_config,
    ("POST", "model-settings/test"): test_model_settings,
    ("GET", "tunnel"): tunnel_state, ("POST", "tunnel/config"): tunnel_action("config"),
    ("POST", "tunnel/start"): tunnel_action("start"), ("POST", "tunnel/stop"): tunnel_action("stop"),
    ("GET", "tunnel/history"): tunnel_history, ("GET", "token-usage"): token_usage,
    ("GET", "channels"): channels_report, ("POST", "channels/permissions"): channel_permissions,
    ("POST", "community/verification/start"): start_verification,
    ("POST", "community/verification/result"): verification_result,
    ("POST", "community/verification/cancel"): cancel_verification,
}
# Routes with ids in the path: each {id} matches one segment and is handed on after query and body.
ID_ROUTES = {
    ("GET", "chats/{id}"): lambda q, b, chat_id: get_chat(chat_id),
    ("DELETE", "chats/{id}"): lambda q, b, chat_id: delete_chat(chat_id, b),
    ("POST", "plays/programs/{id}"): save_play,
    ("DELETE", "plays/programs/{id}"): lambda q, b, program_id: delete_record(PLAYS, "id", program_id, b),
    ("GET", "plays/runs/{id}"): get_play_run,
    ("DELETE", "blocks/{id}"): lambda q, b, block_id: delete_block(block_id, b),
    ("POST", "cron/jobs/{id}"): save_job, ("DELETE", "cron/jobs/{id}"): delete_job,
    ("POST", "cron/jobs/{id}/enabled"): set_job_enabled, ("POST", "cron/jobs/{id}/run"): post_job_run,
    ("POST", "cron/jobs/{id}/stop"): stop_job,
    ("GET", "cron/jobs/{id}/runs"): lambda q, b, job_id: {"runs": page(run_rows(q, job_id), q, 50)},
    ("GET", "cron/runs/{id}"): get_cron_run,
    ("GET", "tunnel/history/{id}"): tunnel_entry,
    ("POST", "channels/{id}/{id}"): channel_action,
}
# Long calls run outside LOCK and take it themselves, so polls and stop requests are answered meanwhile.
# So do the calls that wait on a TCP connection; they take LOCK for what they read or store.
UNLOCKED = {("POST", "chat"), ("POST", "scripts/run"), ("POST", "plays/run"), ("POST", "cron/jobs/{id}/run"),
            ("GET", "status"), ("POST", "mcp/config"), ("POST", "model-settings/test")}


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
            key, handler, ids = self.route(method, path)
            if key in UNLOCKED:
                reply = handler(query, body, *ids)
            else:
                with LOCK:
                    reply = json.loads(json.dumps(handler(query, body, *ids)))
            self.send(200, reply)
        except ApiError as error:
            self.send(error.status, {"error": str(error)})
        except (ValueError, TypeError, KeyError) as error:
            self.send(400, {"error": f"Bad request: {error}"})

    def route(self, method, path):
        if (method, path) in ROUTES:
            return (method, path), ROUTES[(method, path)], []
        for (route_method, pattern), handler in ID_ROUTES.items():
            match = re.fullmatch(re.escape(pattern).replace(re.escape("{id}"), "([^/]+)"), path)
            if method == route_method and match:
                return (method, pattern), handler, [unquote(i) for i in match.groups()]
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
    threading.Thread(target=scheduler, daemon=True).start()
    # The first RAG_DEFAULT_GROUP line of the .env is the one the app rewrites.
    ACTIVE["group"] = next((v.strip() for k, v in env_pairs() if k == "RAG_DEFAULT_GROUP"), "") or "main"
    GROUPS.clear()
    GROUPS.add(ACTIVE["group"])
    print(f"Backend stand-in listening on http://127.0.0.1:{port}/", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
