# Stand-in for the AARL app's setup steps 3-6, run by AARL.exe's setup window with the exe's path:
# prints STEP/INFO/FAIL/DONE lines and writes data/setup-state.json, as SetupForm.Work and Program.AllReady read them.
import hashlib, json, os, subprocess, sys

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
REQS = os.path.join(ROOT, "requirements.txt")


def state(ok):
    os.makedirs(os.path.join(ROOT, "data"), exist_ok=True)
    with open(REQS, "rb") as f:
        digest = hashlib.sha256(f.read()).hexdigest()[:16]
    with open(os.path.join(ROOT, "data", "setup-state.json"), "w") as f:
        json.dump({"ok": ok, "requirements": digest}, f)


def placeholder(*parts):
    path = os.path.join(ROOT, *parts)
    os.makedirs(os.path.dirname(path), exist_ok=True)
    open(path, "a").close()


print("STEP 1 4 Installing Python packages...")
code = subprocess.call([sys.executable, "-m", "pip", "install", "--no-index", "-r", REQS])
if code != 0:
    state(False)
    print("FAIL could not install the Python packages of requirements.txt (pip exit code %d)" % code)
    sys.exit(1)
print("STEP 2 4 Building the user interface...")
placeholder("frontend", "dist", "index.html")
print("STEP 3 4 Installing the AI engine...")
placeholder("engines", "llama.cpp", "llama-server.exe")
print("STEP 4 4 Making shortcuts...")
print("INFO shortcut to " + (sys.argv[1] if len(sys.argv) > 1 else "AARL.exe"))
state(True)
print("DONE")
