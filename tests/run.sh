#!/usr/bin/env bash
# Builds Dictation and checks its jobs and errors on the recordings of Debian's pocketsphinx-testdata.
cd "$(dirname "$0")/.." && dotnet build src >/dev/null || exit 1
mono=$(command -v mono) exe=src/bin/Debug/net48/Dictation.exe pass=0 fail=0
wav=/usr/share/pocketsphinx/test/data/librivox/sense_and_sensibility_01_austen_64kb-0880.wav
bad=$(mktemp --suffix=.wav) && echo "not audio" > "$bad"
run() { out=$("$mono" "$exe" "$@"; echo "exit $?"); out=${out//$'\n'/ }; }
start='^\{"type":"start"\} ' end=' \{"type":"end"\} exit 0$'
check() { if [[ $out =~ $2 ]]; then pass=$((pass + 1)); else fail=$((fail + 1)); echo "FAIL $1: $out"; fi; }

run en-US --input-file "$wav"
check file "$start"'\{"type":"speechstart"\} .*"isFinal":false.*young man","isFinal":true\}'"$end"
STUB_MICROPHONE=$wav run en-US <<< stop
check "live stop" "$start"'.*young man","isFinal":true\}'"$end"
STUB_MICROPHONE=$wav run en-US < /dev/null
check "live closed stdin" "$start"'\{"type":"end"\} exit 0$'
run de-DE --input-file "$wav"
check "unsupported language" '^\{"type":"error","error":"language-not-supported"\} exit 2$'
run en-US --input-file /missing.wav
check "missing file" '^\{"type":"error","error":"audio-capture"\} exit 3$'
run en-US --input-file "$bad"
check "not a WAV" "$start"'\{"type":"error","error":"audio-capture"\}'"$end"
PATH=/nowhere run en-US --input-file "$wav"
check "no pocketsphinx" '^\{"type":"error","error":"service-not-allowed"\} exit 4$'

rm -f "$bad"
echo "$pass passed, $fail failed"
[ "$fail" = 0 ]
