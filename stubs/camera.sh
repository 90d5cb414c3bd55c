#!/usr/bin/env bash
# IP camera stand-in: streams a video on loopback with VLC, either as an Axis-style RTSP camera
# (address to type: 127.0.0.1:8554, kind "Axis (adresse IP)") or as a generic HTTP stream (MPEG-TS)
# (URL: http://127.0.0.1:8080/stream.ts, kind "URL du flux (IP générique)").
# Usage: stubs/camera.sh [axis|http] [video]   — without a video, a short clip is made in which
# the number 242 crosses the frame. Runs in the foreground; stop it with Ctrl+C or kill.
set -euo pipefail
kind=${1:-axis}
video=${2:-}
if [ -z "$video" ]; then
  video=/tmp/trackpixel-camera.mp4
  [ -f "$video" ] || ffmpeg -loglevel error -y -f lavfi -i color=c=0x2f4f4f:s=640x360:d=8:r=25 \
    -vf "drawtext=fontfile=/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf:text=242:fontsize=110:fontcolor=white:box=1:boxcolor=black:boxborderw=12:x=w-mod(t*160\,w+400):y=(h-text_h)/2" \
    -c:v libx264 -g 25 -x264-params repeat-headers=1 -pix_fmt yuv420p "$video"
fi
chmod a+r "$video"
case "$kind" in
  axis) sout='#rtp{sdp=rtsp://127.0.0.1:8554/axis-media/media.amp}' ;;
  http) sout='#standard{access=http,mux=ts,dst=127.0.0.1:8080/stream.ts}' ;;
  *) echo "usage: $0 [axis|http] [video]" >&2; exit 2 ;;
esac
# VLC refuses to run as root, so it runs as nobody when started by root.
run=(); [ "$(id -u)" = 0 ] && run=(runuser -u nobody --)
exec "${run[@]}" cvlc --quiet --loop "$video" --sout "$sout" --sout-keep
