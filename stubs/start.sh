#!/bin/bash
# 사용자처럼 런처를 시작한다: RemoteViewerStart.exe [인자...] 를 업데이트 서버 대역에 대고 mono 로 실행.
# remote-support.example 은 이 기계(127.0.0.1)로 향하고, 서버는 UPDATE_FILES 폴더
# (없으면 64 KiB 로 채운 RemoteViewer.exe 대역)를 Viewer 빌드로 내준다.
set -e
if [ -z "$START_IN_NS" ]; then exec env START_IN_NS=1 unshare -m "$0" "$@"; fi
root=$(cd "$(dirname "$0")/.." && pwd)
tmp=$(mktemp -d)
trap 'kill $server 2>/dev/null; rm -rf "$tmp"' EXIT

for p in "$root/src/RemoteStart/RemoteViewerStart.csproj" "$root/stubs/RemoteViewer/RemoteViewer.csproj"; do
  dotnet build -c Release -v q -nologo "$p" > "$tmp/build.log" || { cat "$tmp/build.log"; exit 1; }
done

{ cat /etc/hosts; echo "127.0.0.1 remote-support.example"; } > "$tmp/hosts"
mount --bind "$tmp/hosts" /etc/hosts
openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=remote-support.example \
  -addext subjectAltName=DNS:remote-support.example -keyout "$tmp/key.pem" -out "$tmp/cert.pem" 2> /dev/null
cert-sync --user --quiet "$tmp/cert.pem" > /dev/null

files=${UPDATE_FILES:-$tmp/files}
if [ -z "$UPDATE_FILES" ]; then
  mkdir -p "$files/Viewer"
  cp "$root/stubs/RemoteViewer/bin/Release/net48/RemoteViewer.exe" "$files/Viewer/"
  truncate -s 64K "$files/Viewer/RemoteViewer.exe"
fi
python3 "$root/stubs/update-server/server.py" "$files" "$tmp/cert.pem" "$tmp/key.pem" > /dev/null 2> "$tmp/server.log" &
server=$!
for i in $(seq 50); do
  (exec 3<> /dev/tcp/127.0.0.1/443) 2> /dev/null && break
  kill -0 $server 2> /dev/null || { cat "$tmp/server.log"; exit 1; }
  sleep 0.1
done

launcher=("$root/src/RemoteStart/bin/Release/net48/RemoteViewerStart.exe" "$@")
export MONO_IOMAP=all
if [ -z "$DISPLAY" ]; then xvfb-run -a mono "${launcher[@]}"; else mono "${launcher[@]}"; fi
