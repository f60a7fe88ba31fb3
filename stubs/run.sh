#!/usr/bin/env bash
# Starts ganache (the testnet chain, 127.0.0.1:7545) and the stand-ins for MongoDB (127.0.0.1:27017) and the
# Telegram Bot API (127.0.0.1:8081), with their logs in stubs/*.log. Given a command, runs it, stops them and
# exits with its code; given none, keeps them running until Ctrl+C.
cd "$(dirname "$0")"
[ -d node_modules/ganache ] || npm ci --no-audit --no-fund || exit 1
dotnet build mongo -v q -nologo && dotnet build telegram -v q -nologo || exit 1
pids=()
trap 'kill "${pids[@]}" 2>/dev/null' EXIT
node_modules/.bin/ganache --server.host 127.0.0.1 --port 7545 --chain.chainId 5777 --wallet.deterministic > ganache.log 2>&1 &
pids+=($!)
dotnet mongo/bin/Debug/net10.0/MongoStandIn.dll 27017 > mongo.log 2>&1 &
pids+=($!)
dotnet telegram/bin/Debug/net10.0/TelegramStandIn.dll 8081 > telegram.log 2>&1 &
pids+=($!)
for port in 7545 27017 8081; do
    for _ in $(seq 120); do
        (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null && continue 2
        sleep 1
    done
    echo "nothing answers on 127.0.0.1:$port; see stubs/*.log" >&2
    exit 1
done
echo "ganache on 127.0.0.1:7545 (its accounts and keys: stubs/ganache.log), MongoDB stand-in on 127.0.0.1:27017, Telegram stand-in on 127.0.0.1:8081"
if [ $# -gt 0 ]; then
    (cd .. && "$@")
    exit $?
fi
wait
