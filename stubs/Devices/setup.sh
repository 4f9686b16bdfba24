# Sourced by stubs/run-with-stand-ins.sh inside the private mount namespace. Lays out what the device
# stand-ins (DeviceStubs: the MK4 USB dock, card readers, the MK3 serial dock, the band-firmware
# dongle) need, so that the program finds them through the machine's own interfaces:
#  - /dev becomes an overlay (writable on top of the real one), with /dev/pts and /dev/shm kept, so a
#    stand-in can create /dev/hidrawN or /dev/ttyACMn and bind-mount its pseudo-terminal over it;
#  - /sys/class/hidraw and /sys/class/tty become empty writable directories (tmpfs), where a
#    stand-in writes its device's sysfs entry; the other /sys/class entries (net, ...) stay real;
#  - modemlines.so, built here from modemlines.c, is put in LD_PRELOAD: it lets the modem-line
#    ioctls that .NET's SerialPort issues for DTR and RTS succeed on a pseudo-terminal;
#  - STANDINS_DEVICES names a directory (tmpfs, in the namespace only) for the stand-ins' control
#    sockets.
# Everything is mounted inside the namespace; nothing is written outside it. Idempotent: a second
# run in the same namespace finds /dev/.standins-devices and only re-exports the variables.
devices_run=/dev/.standins-devices
if [ ! -d "$devices_run" ]; then
    # Staging tmpfs over /sys/class/tty (always there, and replaced below anyway): the overlay's
    # upper layer lives in it, and /dev/pts and /dev/shm wait there while /dev is overlaid.
    mount -t tmpfs standins-stage /sys/class/tty
    mkdir /sys/class/tty/upper /sys/class/tty/work /sys/class/tty/pts /sys/class/tty/shm
    mount --move /dev/pts /sys/class/tty/pts
    mount --move /dev/shm /sys/class/tty/shm
    mount -t overlay standins-dev -o lowerdir=/dev,upperdir=/sys/class/tty/upper,workdir=/sys/class/tty/work /dev
    mount --move /sys/class/tty/pts /dev/pts
    mount --move /sys/class/tty/shm /dev/shm
    # The overlay keeps its upper layer alive after the staging mount is detached.
    umount -l /sys/class/tty
    mkdir "$devices_run"
    mount -t tmpfs standins-devices "$devices_run"
    mkdir "$devices_run/ctl"
    # A machine without hidraw support has no /sys/class/hidraw and sysfs allows no mkdir: then
    # /sys/class becomes a tmpfs whose entries bind the real ones.
    if [ ! -d /sys/class/hidraw ]; then
        mkdir "$devices_run/class"
        mount --bind /sys/class "$devices_run/class"
        mount -t tmpfs standins-class /sys/class
        for entry in "$devices_run"/class/*; do
            mkdir "/sys/class/${entry##*/}"
            mount --bind "$entry" "/sys/class/${entry##*/}"
        done
        mkdir -p /sys/class/hidraw
    fi
    mount -t tmpfs standins-hidraw /sys/class/hidraw
    mount -t tmpfs standins-tty /sys/class/tty
fi
export STANDINS_DEVICES="$devices_run/ctl"
# The LD_PRELOAD library, built once per namespace.
if [ ! -e "$devices_run/modemlines.so" ]; then
    gcc -shared -fPIC -O2 -o "$devices_run/modemlines.so.$$" "$STANDINS_ROOT/stubs/Devices/modemlines.c" -ldl
    mv "$devices_run/modemlines.so.$$" "$devices_run/modemlines.so"
fi
case ":${LD_PRELOAD:-}:" in
    *":$devices_run/modemlines.so:"*) ;;
    *) export LD_PRELOAD="${LD_PRELOAD:+$LD_PRELOAD:}$devices_run/modemlines.so" ;;
esac
