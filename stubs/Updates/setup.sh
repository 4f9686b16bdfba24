# Sourced by stubs/run-with-stand-ins.sh inside the private mount namespace. Lays out the update
# pieces of the installed system, at the fixed paths where the app looks for them, and points them
# at the stand-ins beside this file:
#  - /usr/lib/bribero/melviza-update, where LinuxUpdater.FindUpdater looks: the update script
#    stand-in (melviza-update), which keeps its installed VERSION and its downloads beside it;
#  - the apt repository stand-in (apt-repo.py), started here on 127.0.0.1, serving the package files
#    in $STANDINS_APT_POOL (/usr/share/bribero/standin-repo/pool), and stopping by itself when the
#    command run in the namespace ends;
#  - /usr/share/bribero/apt/bribero.sources, whose URIs: line names that repository.
# /usr/lib/bribero and /usr/share/bribero are each a tmpfs when the machine has them, else made in an
# overlay of /usr/lib or /usr/share whose upper layer is a tmpfs: nothing is written outside the
# namespace. Idempotent: a second run finds the repository running and only re-exports.
standins_updates_repo=/usr/share/bribero/standin-repo
export STANDINS_APT_POOL="$standins_updates_repo/pool"

standins_updates_dir() {
    # Makes $1 an empty writable directory in this namespace only.
    if [ -d "$1" ]; then
        mount -t tmpfs standins-updates "$1"
        return
    fi
    local parent stage
    parent=$(dirname "$1")
    stage=$(mktemp -d)
    mount -t tmpfs standins-updates-stage "$stage"
    mkdir "$stage/upper" "$stage/work"
    mount -t overlay standins-updates -o "lowerdir=$parent,upperdir=$stage/upper,workdir=$stage/work" "$parent"
    # The overlay keeps its upper layer alive after the staging mount is detached.
    umount -l "$stage"
    rmdir "$stage"
    mkdir "$1"
}

if [ ! -d "$standins_updates_repo" ]; then
    standins_updates_dir /usr/lib/bribero
    standins_updates_dir /usr/share/bribero
    install -m 755 "$STANDINS_ROOT/stubs/Updates/melviza-update" /usr/lib/bribero/melviza-update
    mkdir -p /usr/share/bribero/apt "$STANDINS_APT_POOL"
fi
if ! { [ -s "$standins_updates_repo/pid" ] && kill -0 "$(cat "$standins_updates_repo/pid")" 2>/dev/null; }; then
    rm -f "$standins_updates_repo/port"
    python3 "$STANDINS_ROOT/stubs/Updates/apt-repo.py" "$standins_updates_repo" > "$standins_updates_repo/server.log" 2>&1 &
    echo $! > "$standins_updates_repo/pid"
    for _ in $(seq 200); do
        [ -s "$standins_updates_repo/port" ] && break
        sleep 0.05
    done
    printf 'Types: deb\nURIs: http://127.0.0.1:%s/\nSuites: stable\nComponents: main\n' \
        "$(cat "$standins_updates_repo/port")" > /usr/share/bribero/apt/bribero.sources
fi
