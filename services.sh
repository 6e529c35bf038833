# Shared by test.sh and start.sh: installs missing system packages and starts the local services.
install_missing() {
    local missing=()
    command -v mono >/dev/null || missing+=(mono-complete)
    command -v Xvfb >/dev/null || missing+=(xvfb)
    [ -e /usr/lib/libgdiplus.so ] || ls /usr/lib/*/libgdiplus.so* >/dev/null 2>&1 || missing+=(libgdiplus)
    if [ ${#missing[@]} -gt 0 ]; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
    fi
}

start_services() {
    :
}
