#!/usr/bin/env bash
# Spustí stand-in servery (stubs/Servers) na 127.0.0.1 a eZdravie Server nasmerovaný na ne.
# Použitie: ./start.sh [voľby programu, napr. --info --lang en]
set -euo pipefail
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
if [ -n "${DISPLAY:-}" ]; then
  mono "$out/eZdravieServer.exe" "${args[@]}"
else
  xvfb-run -a mono "$out/eZdravieServer.exe" "${args[@]}"
fi
