#!/usr/bin/env bash
# End-to-end tests: the built ProgramAsk.exe under Mono on a private Xvfb display, with trayer as
# the notification area and the stand-ins from stubs/, driven with xdotool as a user drives it.
# Run it after the build (README.md). Its last line is "N passed, N failed".
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
exe=$root/bin/Debug/net48/ProgramAsk.exe
link='제어판 이거뭐야.lnk'
hint='먼저 궁금한 프로그램을'
export PATH="$root/stubs:$PATH"
passed=0 failed=0 app= tray= panel= others=()
tmp=$(mktemp -d)
log=$tmp/mono.log

n=90; while [ -e /tmp/.X$n-lock ] || [ -e /tmp/.X11-unix/X$n ]; do n=$((n + 1)); done
export DISPLAY=:$n
# -noreset: between cases no client is left, and a resetting server refuses the next one.
Xvfb "$DISPLAY" -screen 0 1280x1024x24 -nolisten tcp -noreset >/dev/null 2>&1 & xvfb=$!
trap 'kill $app $tray ${holder:-} "${others[@]}" $xvfb 2>/dev/null; rm -rf "$tmp"' EXIT

# Runs a command until it succeeds, for up to 20 seconds, and prints what it printed then.
waitfor() {
    local out
    for _ in $(seq 200); do out=$("$@" 2>/dev/null) && { [ -z "$out" ] || echo "$out"; return 0; }; sleep 0.1; done
    return 1
}
# Mono writes a window's WM_NAME as its UTF-8 text taken for Latin-1, which xdotool matches, so
# the pattern is encoded the same way.
win() { xdotool search --onlyvisible --name "^$(printf '%s' "$1" | iconv -f latin1 -t utf-8)"; }
absent() { sleep 2; ! win "$1" >/dev/null; }
click() { xdotool mousemove --window "$(win "$1" | head -1)" 5 5 click 1; }
exited() { case $(ps -o stat= -p "$app") in '' | Z*) return 0 ;; esac; return 1; }
check() {
    local what=$1; shift
    if "$@" >/dev/null; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $what"; fi
}
# Each start is in a new empty working directory, as a user starts the program anywhere.
newdir() { cd "$(mktemp -d -p "$tmp")"; }
# Starts trayer as the notification area, then the program. trayer can fall over when a docked
# icon vanishes, so each run has its own.
run() {
    trayer --edge top --align left >/dev/null 2>&1 & tray=$!
    panel=$(waitfor xdotool search --all --pid $tray --name '^panel$')
    mono "$exe" "$@" >>"$log" 2>&1 & app=$!
}
# Ends the program, its trayer and the windows that the case opened.
stop() { kill "$app" "$tray" "${others[@]}" 2>/dev/null; wait "$app" "$tray" 2>/dev/null; others=(); }
# Puts window $1 in front and gives the program time to look at it.
focus() { xdotool windowfocus --sync "$1"; sleep 1; }
# Opens an xterm of class $1 titled $2 in front.
front() {
    LC_ALL=C.UTF-8 xterm -class "$1" -T "$2" & others+=($!)
    focus "$(waitfor xdotool search --onlyvisible --pid $! | head -1)"
}
# The icon is docked once trayer holds a window for it.
docked() { [ -n "$panel" ] && xwininfo -tree -id "$panel" | grep -q '1 child:'; }
# trayer docks the icon at the top left; its menu of three items opens down from the pointer.
menu() {
    sleep 1; xdotool mousemove 13 13 click 3; sleep 1
    local height; height=$(xwininfo -root -children | sed -n 's/.* [0-9]*x\([0-9]*\)+13+13 .*/\1/p' | head -1)
    xdotool mousemove 53 $((13 + 2 + (${height:-0} - 4) * (2 * $1 + 1) / 6)) click 1
}

waitfor xdotool getmouselocation >/dev/null || { echo "Xvfb did not start"; echo "0 passed, 1 failed"; exit 1; }

# The guide at a manual start: the install guide the first time, the usage guide after.
newdir; run
check "first manual start shows 설치가 끝났습니다!" waitfor win '설치가 끝났습니다!'
check "the install guide offers 제어판 열기 and 확인" eval 'win "제어판 열기" && win "확인"'
stop
newdir; touch "$link"; run
check "a manual start with the shortcut shows 사용법" waitfor win '사용법'
check "the usage guide offers only 확인" eval 'win "확인" && ! win "제어판 열기"'
stop

# --startup: no dialog, resident with a tray icon whose double-click opens the guide.
newdir; run --startup
check "--startup shows the tray icon and no guide" eval 'waitfor docked && absent "사용법" && absent "설치가"'
xdotool mousemove 13 13 click --repeat 2 --delay 100 1
check "a double-click on the tray icon opens 사용법" waitfor win '사용법'
click '확인'
check "the program stays resident after 확인" eval 'sleep 1; ! exited'

# F1 opens the hint only with Programs and Features in front, and is left alone elsewhere.
for title in '프로그램 및 기능' 'Programs and Features' 'X - 프로그램 및 기능'; do
    front CabinetWClass "$title"; xdotool key F1
    check "F1 in CabinetWClass '$title' opens the hint" waitfor win "$hint"
    click '확인'
done
front XTerm '프로그램 및 기능'; xdotool key F1
check "F1 in another class with that title opens no hint" absent "$hint"
front CabinetWClass 'Documents'; xdotool key F1
check "F1 in CabinetWClass with another title opens no hint" absent "$hint"
xev -name Other >"$tmp/xev" & others+=($!)
other=$(waitfor win Other) && focus "$other" && xdotool key F1
check "F1 in another window reaches that window, with no hint" eval 'absent "$hint" && grep -q F1 "$tmp/xev"'
stop

# While another client holds F1 the program's RegisterHotKey fails; it keeps trying and takes F1
# once that client has let go.
newdir; run --startup; waitfor docked
printf '"true"\n  F1\n' >"$tmp/keys"
stdbuf -oL xbindkeys -n -v -f "$tmp/keys" >"$tmp/holder" 2>&1 & holder=$!
waitfor grep -q 'starting loop' "$tmp/holder"
front CabinetWClass '프로그램 및 기능'; xdotool key F1
check "F1 held by another client opens no hint" absent "$hint"
kill "$holder"; wait "$holder"; sleep 1; xdotool key F1
check "the program takes F1 once the other client has let go" waitfor win "$hint"
stop

# The tray menu: 사용법 보기, 잠시 끄기 (keeps the shortcut), 완전히 끄기 (deletes it).
newdir; touch "$link"; run --startup; waitfor docked
menu 0
check "사용법 보기 opens the guide" waitfor win '사용법'
click '확인'; menu 1
check "잠시 끄기 ends the program and keeps the shortcut" eval 'waitfor exited && [ -e "$link" ]'
stop
newdir; touch "$link"; run --startup; waitfor docked
menu 2
check "완전히 끄기 deletes the shortcut and says so" eval 'waitfor win "자동 시작을 껐습니다." && [ ! -e "$link" ]'
click '확인'
check "완전히 끄기 ends the program after 확인" waitfor exited
stop

# 제어판 열기 opens Programs and Features through control.exe, where F1 then works.
newdir; run
waitfor win '제어판 열기' >/dev/null && click '제어판 열기'
appwiz=$(waitfor xdotool search --onlyvisible --class CabinetWClass | head -1)
check "제어판 열기 closes the guide and opens a CabinetWClass window" eval '[ -n "$appwiz" ] && absent "설치가"'
others+=($(xdotool getwindowpid "$appwiz"))
focus "$appwiz"; xdotool key F1
check "F1 in the opened window opens the hint" waitfor win "$hint"
stop

[ "$failed" = 0 ] || tail -n 20 "$log"
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
