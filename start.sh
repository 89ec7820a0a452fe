#!/usr/bin/env bash
# Spustí stand-in servery (stubs/Servers) na 127.0.0.1 a eZdravie Server nasmerovaný na ne.
# Použitie: ./start.sh [voľby programu, napr. --info --lang en]
set -euo pipefail
# bez displeja celý skript pod xvfb-run: displej aj stand-in servery zostanú aj programu, ktorý sa sám reštartuje
[ -n "${DISPLAY:-}" ] || exec xvfb-run -a "$0" "$@"
cd "$(dirname "$0")"
out=001_eZdravieServer/bin/Debug/net48
[ -f "$out/eZdravieServer.exe" ] && [ -f stubs/Servers/bin/Debug/net48/Servers.exe ] || dotnet build eZdravieServer.sln
port=${EZS_STANDIN_PORT:-5080}
base=http://127.0.0.1:$port

mono stubs/Servers/bin/Debug/net48/Servers.exe --port "$port" &
servers=$!
trap 'kill $servers 2>/dev/null' EXIT

export EZS_SIMULATED_CARDS=${EZS_SIMULATED_CARDS:-$PWD/stubs/SmartCard/simulated-cards.json}
export EZDRAVIE_NCZI_ESB_URL=$base/nczi/esb
export EZDRAVIE_NCZI_IAM_URL=$base/nczi/iam
export EZDRAVIE_METRICS_CONFIG_URL=$base/metrics/cfg.txt
export EZDRAVIE_GRAPHITE_SERVER=net.tcp://127.0.0.1:$((port + 2))
export TALVATIX_CMD_DEV_PATH=$PWD/stubs/talvatix-cmd/bin/Debug/net48/talvatix-cmd.exe
sed -i -e "s#key=\"supportUploadUrl\" value=\"[^\"]*\"#key=\"supportUploadUrl\" value=\"$base/support\"#" \
       -e "s#key=\"doctorLookupUrl\" value=\"[^\"]*\"#key=\"doctorLookupUrl\" value=\"$base/kb/cs/lekar\"#" \
       "$out/eZdravieServer.exe.config"

args=("$@")
[[ " $* " == *" --updater "* || " $* " == *" -u "* ]] || args+=(--updater "$base/update/versions")
EZS_START_SH=$$ mono "$out/eZdravieServer.exe" "${args[@]}" && rc=0 || rc=$?
# Reštart (Application.Restart) spustí nový proces s tým istým prostredím a starý skončí:
# stand-in servery bežia, kým beží niektorý program spustený týmto skriptom.
while grep -qszx "EZS_START_SH=$$" /proc/[0-9]*/environ; do sleep 1; done
exit $rc
