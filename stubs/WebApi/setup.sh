# Sourced by stubs/run-with-stand-ins.sh inside the private mount namespace. The web API stand-in
# (stubs/WebApi, a proxy that terminates TLS for the web API hosts) needs a certificate authority
# that the processes here trust: a tmpfs is mounted over stubs/WebApi/ca (in the namespace only),
# a new authority is made there (ca.crt, ca.key) and bundle.pem = the system's authorities + it.
# SSL_CERT_FILE names the bundle, so .NET's (OpenSSL's) certificate checks accept the stand-in's
# hosts and every other host as before; WEBAPI_CA_DIR tells the stand-in where the authority is.
# Idempotent: a second run in the same namespace finds ca.crt and only exports the variables.
webapi_ca="$STANDINS_ROOT/stubs/WebApi/ca"
if [ ! -e "$webapi_ca/ca.crt" ]; then
    mount -t tmpfs -o mode=0700 standins-webapi-ca "$webapi_ca"
    openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes -days 30 \
        -subj "/CN=Web API stand-in authority" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
        -keyout "$webapi_ca/ca.key" -out "$webapi_ca/ca.crt.tmp" 2>/dev/null
    for system_bundle in "${SSL_CERT_FILE:-}" /etc/ssl/certs/ca-certificates.crt /etc/pki/tls/certs/ca-bundle.crt; do
        if [ -n "$system_bundle" ] && [ -f "$system_bundle" ]; then
            cat "$system_bundle" > "$webapi_ca/bundle.pem"
            break
        fi
    done
    cat "$webapi_ca/ca.crt.tmp" >> "$webapi_ca/bundle.pem"
    mv "$webapi_ca/ca.crt.tmp" "$webapi_ca/ca.crt"
fi
export WEBAPI_CA_DIR="$webapi_ca"
export SSL_CERT_FILE="$webapi_ca/bundle.pem"
