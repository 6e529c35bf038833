# Shared by test.sh and start.sh: installs missing system packages and starts the local services
# (PostgreSQL, and stubs/SqlServer, the SQL Server stand-in that keeps Chime's data in it; stubs/MicrosoftCloud,
# the stand-in for Microsoft's cloud, over HTTPS with a certificate for 127.0.0.1 that this machine trusts; a mail sink).
# Services start without descriptor 3, which holds the tests' lock under `flock /tmp/chime-test.lock`, so the lock
# ends with the run that took it.
SQLSERVER_PORT=${SQLSERVER_PORT:-14330}
SQLSERVER_DB=${SQLSERVER_DB:-chime}
CLOUD_PORT=${CLOUD_PORT:-44300}
CERT_DIR=${CERT_DIR:-$HOME/.local/share/chime-certificate}
MAIL_PORT=${MAIL_PORT:-2525}
MAIL_DIR=${MAIL_DIR:-/tmp/chime-mail}

install_missing() {
    local missing=()
    command -v mono >/dev/null || missing+=(mono-complete)
    command -v Xvfb >/dev/null || missing+=(xvfb)
    [ -e /usr/lib/libgdiplus.so ] || missing+=(libgdiplus)
    [ -d /usr/lib/postgresql ] || missing+=(postgresql)
    command -v fc-match >/dev/null || missing+=(fontconfig)
    [ -d /usr/share/fonts/truetype/dejavu ] || missing+=(fonts-dejavu-core)
    command -v npm >/dev/null || missing+=(npm)
    [ -d /usr/lib/python3/dist-packages/aiosmtpd ] || missing+=(python3-aiosmtpd)
    if [ ${#missing[@]} -gt 0 ]; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
    fi
}

# Whether a server answers on port $1 of 127.0.0.1.
port_open() {
    (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null
}

# Waits up to a minute for a server on port $1; says $2 when none comes.
wait_for_port() {
    for _ in $(seq 1 120); do
        port_open "$1" && return 0
        sleep 0.5
    done
    echo "$2" >&2
    return 1
}

# Starts PostgreSQL with the chime role, then a SQL Server stand-in on port $1 over PostgreSQL database $2,
# creating the tables from create.sql when the database is new.
start_sqlserver() {
    local port=$1 db=$2
    if ! port_open "$port"; then
        nohup dotnet stubs/SqlServer/bin/Release/net10.0/SqlServer.dll --port "$port" \
            --pg "Host=127.0.0.1;Port=5432;Username=chime;Password=chime;Database=$db" \
            --init-script ConfigurationWizard/create.sql > "/tmp/chime-sqlserver-$port.log" 2>&1 3>&- &
        wait_for_port "$port" "SQL Server stand-in did not start, see /tmp/chime-sqlserver-$port.log"
    fi
}

# A self-signed certificate for 127.0.0.1, trusted by the machine and by Mono (update-ca-certificates runs
# Mono's cert-sync), and given to Mono's HttpListener for each HTTPS port in $@ (.cer and .pvk, and as .pfx for the
# OWIN stand-in, where Mono can't take the .pvk key).
make_certificate() {
    if [ ! -f "$CERT_DIR/cert.pem" ]; then
        mkdir -p "$CERT_DIR"
        openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=127.0.0.1 -keyout "$CERT_DIR/key.pem" \
            -out "$CERT_DIR/cert.pem" -addext "subjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost" 2>/dev/null
        cp "$CERT_DIR/cert.pem" /usr/local/share/ca-certificates/chime-local.crt
        update-ca-certificates >/dev/null 2>&1
    fi
    mkdir -p "$HOME/.config/.mono/httplistener"
    for port in "$@"; do
        openssl x509 -in "$CERT_DIR/cert.pem" -outform DER -out "$HOME/.config/.mono/httplistener/$port.cer"
        openssl rsa -in "$CERT_DIR/key.pem" -outform PVK -pvk-none -out "$HOME/.config/.mono/httplistener/$port.pvk" 2>/dev/null
        openssl pkcs12 -export -in "$CERT_DIR/cert.pem" -inkey "$CERT_DIR/key.pem" -passout pass: -certpbe PBE-SHA1-3DES \
            -keypbe PBE-SHA1-3DES -macalg sha1 -out "$HOME/.config/.mono/httplistener/$port.pfx"
    done
}

# (Re)starts the Microsoft cloud stand-in of this checkout on $CLOUD_PORT.
start_cloud() {
    dotnet build stubs/MicrosoftCloud -c Release -v q -clp:NoSummary
    pkill -f "MicrosoftCloud.dll --port $CLOUD_PORT" || true
    nohup dotnet stubs/MicrosoftCloud/bin/Release/net10.0/MicrosoftCloud.dll --port "$CLOUD_PORT" \
        --cert "$CERT_DIR/cert.pem" --key "$CERT_DIR/key.pem" --data stubs/MicrosoftCloud/directory.json \
        > "/tmp/chime-cloud-$CLOUD_PORT.log" 2>&1 3>&- &
    wait_for_port "$CLOUD_PORT" "Microsoft cloud stand-in did not start, see /tmp/chime-cloud-$CLOUD_PORT.log"
}

# A mail sink on $MAIL_PORT (settings.xml's Smtp section) accepting any account: each message it receives is kept
# as a file in $MAIL_DIR/new (a Maildir).
start_mail() {
    if ! port_open "$MAIL_PORT"; then
        nohup /usr/bin/python3 -m aiosmtpd -n -l "127.0.0.1:$MAIL_PORT" -c aiosmtpd.handlers.Mailbox "$MAIL_DIR" \
            > "/tmp/chime-mail-$MAIL_PORT.log" 2>&1 3>&- &
        wait_for_port "$MAIL_PORT" "Mail sink did not start, see /tmp/chime-mail-$MAIL_PORT.log"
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
    make_certificate 8443 18443
    start_cloud
    start_mail
}
