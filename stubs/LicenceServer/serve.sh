# Sourced by test.sh and run.sh: start_licence_server PORT FOLDER makes a certificate for
# localhost in FOLDER (once), points SSL_CERT_FILE at the system's CAs plus that certificate, and
# starts the licence server stand-in in the background (its pid in LICENCE_SERVER_PID).
start_licence_server() {
    local port=$1 folder=$2
    mkdir -p "$folder"
    if [ ! -f "$folder/localhost.crt" ]; then
        openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost" \
            -addext "subjectAltName=DNS:localhost" \
            -keyout "$folder/localhost.key" -out "$folder/localhost.crt" 2>/dev/null
    fi
    cat /etc/ssl/certs/ca-certificates.crt "$folder/localhost.crt" > "$folder/trusted.pem"
    export SSL_CERT_FILE="$folder/trusted.pem"
    dotnet "$(dirname "${BASH_SOURCE[0]}")/bin/Debug/net10.0/LicenceServer.dll" "$port" "$folder" &
    LICENCE_SERVER_PID=$!
    for _ in $(seq 1 100); do
        (exec 3<>"/dev/tcp/localhost/$port") 2>/dev/null && return 0
        sleep 0.2
    done
    echo "the licence server stand-in did not start" >&2
    return 1
}
