#!/bin/bash
# 빌드한 뒤 런처의 일을 사용자처럼 stubs/start.sh 로 확인한다. 마지막 줄: "N passed, N failed".
cd "$(dirname "$0")/.." || exit 1
for p in src/RemoteStart/RemoteViewerStart.csproj stubs/RemoteViewer/RemoteViewer.csproj; do
  dotnet build -c Release -v q -nologo "$p" || exit 1
done
work=$(mktemp -d)
export NUGET_PACKAGES=${NUGET_PACKAGES:-$HOME/.nuget/packages} DOTNET_CLI_HOME=${DOTNET_CLI_HOME:-$HOME}
Xvfb -displayfd 5 -nolisten tcp 5> "$work/display" 2> /dev/null &
xvfb=$!
trap 'kill $xvfb; rm -rf "$work"' EXIT
for i in $(seq 50); do [ -s "$work/display" ] && break; sleep 0.1; done
export DISPLAY=:$(cat "$work/display")

# 서버가 내줄 빌드 폴더들: 64 KiB 로 채운 뷰어, 채우지 않은 뷰어(50000 바이트 미만), 빈 폴더,
# 그리고 파일 자리에 폴더가 있어 서버가 답 없이 연결을 끊는 경우.
viewer=stubs/RemoteViewer/bin/Release/net48/RemoteViewer.exe
mkdir -p "$work"/{padded,small}/Viewer "$work/empty" "$work/drop/Viewer/RemoteViewer.exe"
cp "$viewer" "$work/small/Viewer/"
cp "$viewer" "$work/padded/Viewer/"
truncate -s 64K "$work/padded/Viewer/RemoteViewer.exe"
expected=$(printf 'RemoteViewer started\n두 단어\nsay "hi"')

fresh_home() { export HOME=$(mktemp -d -p "$work"); app=$HOME/.local/share/RemoteSupport/App; mkdir -p "$app"; }

first_start() {  # 너무 작은 이전 파일은 무시하고 받아서 설치한 뒤 인자 그대로 실행
  fresh_home; echo old > "$app/RemoteViewer.exe"
  [ "$(timeout 60 stubs/start.sh "두 단어" 'say "hi"')" = "$expected" ] &&
    cmp "$app/RemoteViewer.exe" "$work/padded/Viewer/RemoteViewer.exe" && [ "$(ls "$app")" = RemoteViewer.exe ]
}

installed_start() {  # 설치된 뷰어는 서버에 묻지 않고 바로 실행
  fresh_home; cp "$work/padded/Viewer/RemoteViewer.exe" "$app/"
  [ "$(UPDATE_FILES=$work/empty timeout 30 stubs/start.sh "두 단어" 'say "hi"')" = "$expected" ] &&
    cmp "$app/RemoteViewer.exe" "$work/padded/Viewer/RemoteViewer.exe"
}

refused() {  # 경고 창을 사용자처럼 닫은 뒤: 설치도 *.part 도 실행도 없어야 한다
  fresh_home
  UPDATE_FILES=$work/$1 timeout 60 stubs/start.sh > "$HOME/out" &
  timeout 30 xdotool search --sync --name '^OK$' > /dev/null && xdotool key Return && wait $! &&
    [ -z "$(ls -A "$app")" ] && ! grep -q 'RemoteViewer started' "$HOME/out"
}

pass=0; fail=0
for t in first_start installed_start "refused empty" "refused small" "refused drop"; do
  if $t; then pass=$((pass + 1)); echo "ok: $t"; else fail=$((fail + 1)); echo "FAILED: $t"; fi
done
echo "$pass passed, $fail failed"
[ "$fail" = 0 ]
