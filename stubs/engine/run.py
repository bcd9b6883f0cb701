# Stand-in for the Bloodborne PC engine (the host program the launcher starts; not rebuilt here).
# It prints its arguments and the BB_* variables it was given, writes the trophy it is told to,
# stays up as long as it is told to, and ends with the exit code it is told to:
#   BB_STANDIN_TROPHY=14    appends "14 <unix time>" to trophies.log in BB_USER_DIR
#   BB_STANDIN_SECONDS=30   keeps running that long (until stopped)
#   BB_STANDIN_EXIT=3       the exit code (0 when unset)
# The launcher passes these on through its "Extra variables" setting (extra_env).
import os
import sys
import time

print("stand-in engine " + open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "version.txt")).read().strip())
print("args: " + " ".join(sys.argv[1:]))
for name in sorted(os.environ):
    if name.startswith("BB_"):
        print(name + "=" + os.environ[name])
sys.stdout.flush()

trophy = os.environ.get("BB_STANDIN_TROPHY", "")
if trophy:
    user = os.environ["BB_USER_DIR"]
    os.makedirs(user, exist_ok=True)
    with open(os.path.join(user, "trophies.log"), "a") as log:
        log.write("%s %d\n" % (trophy, int(time.time())))
    print("trophy unlocked: " + trophy)

time.sleep(float(os.environ.get("BB_STANDIN_SECONDS", "0")))
code = int(os.environ.get("BB_STANDIN_EXIT", "0"))
print("exit %d" % code)
sys.exit(code)
