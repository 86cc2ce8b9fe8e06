#!/bin/sh
# Stand-in for the FTDI USB serial driver's registry entries: the VCP of the
# machine's USB port and its COM port, written into Mono's registry store where
# FirmDown.RetrieveVcpInterface (its Win98 branch under Mono) reads them.
# Mono keeps key names in lower case.
# Usage: stubs/ftdi-vcp.sh [COMx]   (store: $MONO_REGISTRY_PATH or /etc/mono/registry)
set -e
store=${MONO_REGISTRY_PATH:-/etc/mono/registry}
device="$store/LocalMachine/enum/ftdibus/vid_0403+pid_6001/0000"
config="$store/DynData/config manager/enum/ftdibus0000"
mkdir -p "$device" "$config"
printf '<values>\n<value name="PortName" type="string">%s</value>\n</values>\n' "${1:-COM3}" > "$device/values.xml"
printf '<values>\n<value name="HardWareKey" type="string">%s</value>\n</values>\n' 'FTDIBUS\VID_0403+PID_6001\0000' > "$config/values.xml"
