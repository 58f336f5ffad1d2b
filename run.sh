#!/usr/bin/env bash
# ./run.sh start   builds everything and starts the stack in the foreground (Ctrl-C stops it)
# ./run.sh test    builds everything, starts the stack, runs the tests and stops the stack
set -e
cd "$(dirname "$0")"
ROOT=$PWD
LOGS=$ROOT/web/bin/logs

build() {
    dotnet build Program.csproj -nologo -v q
    dotnet build stubs/SqlServer/SqlServer.csproj -nologo -v q
    dotnet build stubs/VoucherService/VoucherService.csproj -nologo -v q
}

wait_for() {
    for i in $(seq 1 120); do
        curl -s -o /dev/null "$1" && return 0
        sleep 0.5
    done
    echo "$1 did not answer" >&2
    return 1
}

start_stack() {
    mkdir -p "$LOGS" "$ROOT/web/bin/nginx/tmp"
    dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll db/schema.sql db/seed.sql > "$LOGS/sqlserver.log" 2>&1 &
    PIDS="$!"
    dotnet stubs/VoucherService/bin/Debug/net10.0/VoucherService.dll > "$LOGS/voucher.log" 2>&1 &
    PIDS="$PIDS $!"
    for i in $(seq 1 60); do (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null && break; sleep 0.5; done
    fastcgi-mono-server4 /applications=/:"$ROOT/web/" /socket=tcp:127.0.0.1:9000 > "$LOGS/mono.log" 2>&1 &
    PIDS="$PIDS $!"
    nginx -e stderr -c "$ROOT/nginx.conf" -p "$ROOT/web/bin/nginx/" > "$LOGS/nginx.log" 2>&1 &
    PIDS="$PIDS $!"
    trap 'kill $PIDS 2>/dev/null' EXIT
    wait_for http://127.0.0.1:8080/dynamicappapi.aspx
}

case "$1" in
    start)
        build
        start_stack
        echo "Program is running: log in at http://127.0.0.1:8080/Login.aspx (Ctrl-C stops it)"
        wait
        ;;
    test)
        build
        start_stack
        dotnet test tests/Program.Tests/Program.Tests.csproj -nologo
        ;;
    *)
        echo "usage: ./run.sh start|test" >&2
        exit 2
        ;;
esac
