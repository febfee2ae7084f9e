# Sourced by stubs/start.sh (needs $root): starts the local cloud storage servers for a run and points the program
# at them through LORRINO_CLOUD_<PROVIDER>_URL; they stop when the calling script exits.
#   AWS S3 and Backblaze B2: s3rver, keys S3RVER / S3RVER, bucket "lorrino" (also usable as the custom S3 endpoint)
#   Azure Blob: azurite, account devstoreaccount1 with its development key, container "lorrino"
#   Google Drive, OneDrive, Dropbox: server.py, token "lorrino"
cloud_dir="$root/stubs/cloud"
[ -d "$cloud_dir/node_modules" ] || npm ci --prefix "$cloud_dir" --no-audit --no-fund >&2
cloud_data="$(mktemp -d)"
mkdir -p "$cloud_data/s3" "$cloud_data/azure"
cloud_port() { python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }
cloud_wait() { for _ in $(seq 100); do python3 -c "import socket; socket.create_connection(('127.0.0.1', $1))" 2>/dev/null && return; sleep 0.2; done; }
s3_port=$(cloud_port); azure_port=$(cloud_port); tokens_port=$(cloud_port)
"$cloud_dir/node_modules/.bin/s3rver" -d "$cloud_data/s3" -a 127.0.0.1 -p "$s3_port" --silent --configure-bucket lorrino >/dev/null &
cloud_pids="$!"
"$cloud_dir/node_modules/.bin/azurite-blob" --blobHost 127.0.0.1 --blobPort "$azure_port" --location "$cloud_data/azure" \
  --silent --skipApiVersionCheck --disableTelemetry >/dev/null &
cloud_pids="$cloud_pids $!"
python3 "$cloud_dir/server.py" "$tokens_port" --data "$cloud_data/tokens" --token lorrino &
cloud_pids="$cloud_pids $!"
trap 'kill $cloud_pids 2>/dev/null; wait $cloud_pids 2>/dev/null; rm -rf "$cloud_data"' EXIT
export LORRINO_CLOUD_S3_URL="http://127.0.0.1:$s3_port" LORRINO_CLOUD_B2_URL="http://127.0.0.1:$s3_port"
export LORRINO_CLOUD_AZURE_URL="http://127.0.0.1:$azure_port/devstoreaccount1"
export LORRINO_CLOUD_GOOGLEDRIVE_URL="http://127.0.0.1:$tokens_port" LORRINO_CLOUD_ONEDRIVE_URL="http://127.0.0.1:$tokens_port" \
  LORRINO_CLOUD_DROPBOX_URL="http://127.0.0.1:$tokens_port"
cloud_wait "$azure_port"
# Creates the "lorrino" container, signed with Azurite's published development key (SharedKey scheme).
python3 - "$LORRINO_CLOUD_AZURE_URL/lorrino?restype=container" <<'PY'
import base64, hashlib, hmac, sys, urllib.request
from email.utils import formatdate
key = base64.b64decode("Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==")
date, version = formatdate(usegmt=True), "2021-08-06"
text = "PUT\n" + "\n" * 11 + f"x-ms-date:{date}\nx-ms-version:{version}\n/devstoreaccount1/devstoreaccount1/lorrino\nrestype:container"
sig = base64.b64encode(hmac.new(key, text.encode(), hashlib.sha256).digest()).decode()
urllib.request.urlopen(urllib.request.Request(sys.argv[1], method="PUT", headers={
    "x-ms-date": date, "x-ms-version": version, "Content-Length": "0",
    "Authorization": f"SharedKey devstoreaccount1:{sig}"}))
PY
echo "cloud stand-ins: S3 $LORRINO_CLOUD_S3_URL, Azure $LORRINO_CLOUD_AZURE_URL, tokens $LORRINO_CLOUD_GOOGLEDRIVE_URL" >&2
