#!/usr/bin/env bash
# Builds the service into a folder of its own and runs it under mono-service, as the README does.
# The program finds its settings through its own lowercased path, so the folder's path is lowercase.
set -u
REPO=$(cd "$(dirname "$0")/.." && pwd)
T=/tmp/xywinservice-tests.$$
export MONO_IOMAP=all SystemRoot="$REPO/stubs"
nPass=0
nFail=0

# wait_for SECONDS COMMAND...: polls until COMMAND succeeds; fails when the time is up
wait_for() {
    local nEnd=$((SECONDS + $1))
    shift
    until "$@"; do
        [ $SECONDS -ge $nEnd ] && return 1
        sleep 0.1
    done
}

# expect DESCRIPTION COMMAND...: the running test fails unless COMMAND succeeds
expect() {
    "${@:2}" || { echo "  not met: $1"; m_bFailed=1; }
}

run_test() {
    m_bFailed=0
    echo "test: $1"
    "$1"
    if [ $m_bFailed = 0 ]; then nPass=$((nPass + 1)); else nFail=$((nFail + 1)); echo "FAIL: $1"; fi
}

# make_service NAME SETTINGS: a copy of the build in $T/NAME/bin with its settings (the shortest
# pauses), and a child program child.sh in work/ and bin/, which notes "TAG PID DIR" in
# $T/NAME/started and sleeps
make_service() {
    local D=$T/$1
    mkdir -p "$D/work"
    cp -r "$T/build" "$D/bin"
    printf '<?xml version="1.0"?>\n<Configuration>\n<ServiceName>TestSvc</ServiceName>\n<PauseStart>100</PauseStart><PauseEnd>100</PauseEnd>\n%s\n</Configuration>\n' \
        "$2" > "$D/bin/xywinservice.xml"
    printf '#!/bin/sh\necho "$1 $$ $(pwd)" >> %s/started\nexec sleep "$2"\n' "$D" > "$D/work/child.sh"
    chmod +x "$D/work/child.sh"
    cp "$D/work/child.sh" "$D/bin/"
}

# process FILEPATH ARGUMENTS WORKINGDIR RESTART: one Process entry
process() {
    echo "<Process><FilePath>$1</FilePath><Arguments>$2</Arguments><WorkingDir>$3</WorkingDir><Restart>$4</Restart></Process>"
}

start_service() {
    mono-service -d:/ -l:"$T/$1/lock" "$T/$1/bin/xywinservice.exe"
    wait_for 30 test -s "$T/$1/lock"
}

# stop_service NAME: SIGTERM, then waits for mono-service to end
stop_service() {
    local nPid
    nPid=$(cat "$T/$1/lock" 2>/dev/null) || return 0
    kill "$nPid"
    wait_for 30 eval "! alive $nPid"
}

cleanup() {
    local D
    for D in "$T"/*/; do
        stop_service "$(basename "$D")"
        [ -f "$D/started" ] && kill $(cut -d' ' -f2 "$D/started") 2>/dev/null
    done
    rm -rf "$T"
}

count_started() {
    cat "$T/$1/started" 2>/dev/null | grep -c "^$2 "
}

has_line() {
    grep -qF -- "$2" "$1"
}

# line number of the first line holding TEXT
line_of() {
    grep -nF -- "$2" "$1" | head -1 | cut -d: -f1
}

alive() {
    kill -0 "$1" 2>/dev/null
}


test_start() {
    local D=$T/svc
    make_service svc "<CheckProcessSeconds>60</CheckProcessSeconds>
$(process child.sh 'first 3600' "$D/work" yes)
$(process '' 'empty 3600' "$D/work" yes)
$(process missing.sh 'missing 3600' "$D/work" yes)
$(process child.sh 'second 3600' "$D/bin" no)"
    start_service svc
    expect "both programs started" wait_for 30 eval "[ \$(count_started svc second) = 1 ]"
    expect "first, then second, each in its WorkingDir" \
        eval "sed 's/ [0-9]* / /' $D/started | tr '\n' '|' | grep -qx 'first $D/work|second $D/bin|'"
    local sLog=$D/bin/xywinservice.log
    expect "log header" has_line "$sLog" "ServiceName: TestSvc"
    expect "RunAs default in header" has_line "$sLog" "RunAs: User"
    expect "service start logged" has_line "$sLog" "Starting TestSvc"
    expect "programs logged, the empty FilePath skipped" test "$(grep -c '^Starting program: ' "$sLog")" = 3
    expect "failed start logged" eval "grep -A3 'Starting program: .*missing.sh' $sLog | grep -q '^Error: '"
}

test_stop() {
    local D=$T/svc sLog=$T/svc/bin/xywinservice.log
    stop_service svc
    expect "mono-service ended" test ! -e "$D/lock"
    expect "end logged" has_line "$sLog" "Ending TestSvc"
    local nSecond nFirst
    nSecond=$(line_of "$sLog" "Stopping program: $D/bin")
    nFirst=$(line_of "$sLog" "Stopping program: $D/work")
    expect "programs stopped in reverse order" test "${nSecond:-0}" -gt 0 -a "${nFirst:-0}" -gt "${nSecond:-0}"
    local nPid
    for nPid in $(cut -d' ' -f2 "$D/started"); do
        expect "program $nPid stopped" eval "! alive $nPid"
    done
}

test_restart() {
    local D=$T/restart
    make_service restart "<CheckProcessSeconds>1</CheckProcessSeconds>
$(process child.sh 'once 0' "$D/work" '')
$(process child.sh 'yes 0' "$D/work" Yes)
$(process child.sh 'y 0' "$D/work" y)
$(process child.sh 'true 0' "$D/work" true)
$(process flaky.sh 'flaky 3600' "$D/work" yes)"
    cp "$D/work/child.sh" "$D/work/flaky.sh"
    start_service restart
    expect "Restart yes, y and true start again" wait_for 30 eval \
        "[ \$(count_started restart yes) -ge 2 -a \$(count_started restart y) -ge 2 -a \$(count_started restart true) -ge 2 ]"
    # a restart that fails once is tried again at a later check
    wait_for 30 eval "[ \$(count_started restart flaky) = 1 ]"
    chmod -x "$D/work/flaky.sh"
    kill $(grep '^flaky ' "$D/started" | cut -d' ' -f2)
    expect "failed restart logged" wait_for 30 eval \
        "grep -A3 'Restarting program: .*flaky.sh' $D/bin/xywinservice.log | grep -q '^Error: '"
    chmod +x "$D/work/flaky.sh"
    expect "started after a failed restart" wait_for 30 eval "[ \$(count_started restart flaky) = 2 ]"
    # "once" comes first, so a wrong restart of it would come before those
    expect "no Restart starts once" test "$(count_started restart once)" = 1
    expect "restart logged" has_line "$D/bin/xywinservice.log" "Restarting program: $D/work"
    stop_service restart
}

test_settings_rules() {
    local D=$T/rules
    make_service rules "<LogFilePath>$D/elsewhere.log</LogFilePath><CheckProcessSeconds>0</CheckProcessSeconds>
$(process child.sh 'once 0' "$D/work" yes)
$(process child.sh 'stay 3600' "$D/work" no)"
    start_service rules
    expect "programs started" wait_for 30 eval "[ \$(count_started rules stay) = 1 ]"
    # a restart would come at once; none may come within the time given
    expect "CheckProcessSeconds 0 restarts nothing" eval "! wait_for 3 eval '[ \$(count_started rules once) -ge 2 ]'"
    stop_service rules
    expect "log at LogFilePath" has_line "$D/elsewhere.log" "Stopping program: $D/work"
    expect "no log beside the exe" test ! -e "$D/bin/xywinservice.log"
}

test_missing_settings() {
    mkdir -p "$T/nosettings"
    cp -r "$T/build" "$T/nosettings/bin"
    rm "$T/nosettings/bin/xywinservice.xml"
    local sOut
    sOut=$(cd / && mono "$T/nosettings/bin/xywinservice.exe" 2>&1)
    expect "missing settings reported" has_line <(echo "$sOut") "Invalid config file path"
}

# runs a switch as the README does; waits for the installutil that it starts through the pipe
switch() {
    (cd / && mono "$T/$1/bin/xywinservice.exe" "$2" 2>&1 | cat)
}

test_install() {
    make_service switches "<ServiceDisplay>Test Service</ServiceDisplay><RunAs>LocalSystem</RunAs>"
    local sOut
    sOut=$(switch switches -i)
    expect "install logged" has_line "$T/switches/bin/xywinservice.log" "Installing TestSvc"
    expect "installutil committed" has_line <(echo "$sOut") "OnCommitted"
}

test_install_bad_account() {
    make_service badaccount "<RunAs>Nobody</RunAs>"
    switch badaccount -i > /dev/null
    expect "bad account logged" has_line "$T/badaccount/bin/xywinservice.log" "Invalid service account"
}

test_uninstall() {
    local sOut
    sOut=$(switch switches -u)
    expect "uninstall logged" has_line "$T/switches/bin/xywinservice.log" "Uninstalling TestSvc"
    expect "installutil uninstalled" has_line <(echo "$sOut") "OnAfterUninstall"
}

test_control_switches() {
    switch switches -r > /dev/null
    switch switches -k > /dev/null
    expect "start reaches ServiceController" has_line "$T/switches/bin/xywinservice.log" "ServiceController.Start"
    expect "stop reaches ServiceController" has_line "$T/switches/bin/xywinservice.log" "ServiceController.Stop"
}

test_invalid_switch() {
    switch switches -x > /dev/null
    expect "invalid switch logged" has_line "$T/switches/bin/xywinservice.log" "Invalid argument: -x"
}


trap cleanup EXIT
rm -rf "$T"
mkdir -p "$T/src"
cp -r "$REPO/XYWinService.csproj" "$REPO/xywinservice.xml" "$REPO/src" "$T/src/"
if ! dotnet build "$T/src" -o "$T/build" -nologo -v q; then
    echo "build failed"
    echo "0 passed, 1 failed"
    exit 1
fi

run_test test_start
run_test test_stop
run_test test_restart
run_test test_settings_rules
run_test test_missing_settings
run_test test_install
run_test test_install_bad_account
run_test test_uninstall
run_test test_control_switches
run_test test_invalid_switch

echo "$nPass passed, $nFail failed"
[ $nFail = 0 ]
