# Sourced by stubs/run-with-stand-ins.sh inside the private mount namespace. Replaces the kernel's
# list of HID devices, /sys/class/hidraw, with an empty writable directory (tmpfs), where the HID
# scan tests list boards of their own as the kernel does: hidrawN/device/uevent with a HID_ID line.
# When another stand-in has already made it a tmpfs, it is left as it is. Nothing outside the
# namespace changes.
if [ -d /sys/class/hidraw ] && [ "$(stat -f -c %T /sys/class/hidraw)" != tmpfs ]; then
    mount -t tmpfs standins-hidraw /sys/class/hidraw
fi
