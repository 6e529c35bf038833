# Shared by test.sh and start.sh: installs missing system packages and starts the local services
# (PostgreSQL, and stubs/SqlServer, the SQL Server stand-in that keeps Chime's data in it).
SQLSERVER_PORT=${SQLSERVER_PORT:-14330}
SQLSERVER_DB=${SQLSERVER_DB:-chime}

install_missing() {
    local missing=()
    command -v mono >/dev/null || missing+=(mono-complete)
    command -v Xvfb >/dev/null || missing+=(xvfb)
    [ -e /usr/lib/libgdiplus.so ] || missing+=(libgdiplus)
    [ -d /usr/lib/postgresql ] || missing+=(postgresql)
    command -v fc-match >/dev/null || missing+=(fontconfig)
    [ -d /usr/share/fonts/truetype/dejavu ] || missing+=(fonts-dejavu-core)
    command -v npm >/dev/null || missing+=(npm)
    if [ ${#missing[@]} -gt 0 ]; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
    fi
}

# Starts PostgreSQL with the chime role, then a SQL Server stand-in on port $1 over PostgreSQL database $2,
# creating the tables from create.sql when the database is new.
start_sqlserver() {
    local port=$1 db=$2
    if ! (exec 3<>/dev/tcp/127.0.0.1/"$port") 2>/dev/null; then
        nohup dotnet stubs/SqlServer/bin/Release/net10.0/SqlServer.dll --port "$port" \
            --pg "Host=127.0.0.1;Port=5432;Username=chime;Password=chime;Database=$db" \
            --init-script ConfigurationWizard/create.sql > "/tmp/chime-sqlserver-$port.log" 2>&1 &
        for _ in $(seq 1 120); do
            (exec 3<>/dev/tcp/127.0.0.1/"$port") 2>/dev/null && return 0
            sleep 0.5
        done
        echo "SQL Server stand-in did not start, see /tmp/chime-sqlserver-$port.log" >&2
        return 1
    fi
}

start_services() {
    local cluster
    cluster=$(pg_lsclusters -h | awk 'NR==1{print $1" "$2}')
    pg_ctlcluster $cluster start 2>/dev/null || true
    runuser -u postgres -- psql -qtAc "SELECT 1 FROM pg_roles WHERE rolname='chime'" | grep -q 1 \
        || runuser -u postgres -- psql -qc "CREATE ROLE chime LOGIN CREATEDB PASSWORD 'chime'"
    dotnet build stubs/SqlServer -c Release -v q -clp:NoSummary
    start_sqlserver "$SQLSERVER_PORT" "$SQLSERVER_DB"
}
