#!/usr/bin/env bash
# Starts RestartNet (built into out/) under Mono: OnDemand tray without arguments, or any command
# line, e.g. ./start.sh disable {GUID}. Without a display it starts Xvfb on :99 with a tray (trayer).
# The event log goes to $EVENTLOG_DIR; WMI_REPOSITORY, if set, names the WMI stand-in's repository
# (else out/wmi-sample.xml).
set -eu
cd "$(dirname "$0")"
EVENTLOG_DIR=${EVENTLOG_DIR:-$HOME/.local/share/RestartNet-eventlog}
mkdir -p "$EVENTLOG_DIR/Application" "$EVENTLOG_DIR/System"
export MONO_EVENTLOG_TYPE="local:$EVENTLOG_DIR"
if [ -z "${DISPLAY:-}" ]; then
	export DISPLAY=:99
	Xvfb :99 -screen 0 1024x768x24 >/dev/null 2>&1 &
	sleep 1
	trayer --edge top --align right --widthtype pixel --width 100 --heighttype pixel --height 24 >/dev/null 2>&1 &
	sleep 1
fi
exec mono out/RestartNet.exe "$@"
