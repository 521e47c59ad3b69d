# Stand-in for the AARL app, which AARL.exe starts once setup is done: it notes the start in data/launched.log.
import os, time

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
with open(os.path.join(ROOT, "data", "launched.log"), "a") as f:
    f.write(time.strftime("%Y-%m-%d %H:%M:%S") + " started\n")
