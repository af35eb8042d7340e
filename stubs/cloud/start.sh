#!/bin/bash
# 替身：厂商云端服务的启动脚本（以 root 运行）。把四个服务主机名指到 127.0.0.1，建本机 CA 并加入系统信任，
# 签发服务器证书并装给 Mono 的 HttpListener（~/.config/.mono/httplistener/443.cer 与 443.pvk），然后前台运行 mono bin/Cloud.exe。
# 设置（环境变量，原样传给 Cloud.exe）：
#   CLOUD_SESSION          视为已登录的 Cookie master_session 值（默认 local-session；WebView2 替身用 WEBVIEW2_COOKIES="master_session=同一值"）
#   CLOUD_BALANCE          积分余额（默认 1000）
#   CLOUD_REPLIES          模型回复文件，一行一个回复，按顺序取用，可边跑边追加
#   CLOUD_INSTALLER        提供下载的安装包（默认 ../installer/bin/Design-Assistant-Setup.exe）
#   CLOUD_RELEASE_VERSION  清单版本（默认取安装包的文件版本；须与之相同且为四段，如 2.5.0.0）
#   CLOUD_BAD_HASH=1       清单给出错误的 sha256
#   CLOUD_OWNER            资料页账户名（默认 designer01）
#   CLOUD_PRICE_VERSION    报价版本（默认 price-1）
# 文件：CA 与服务器密钥在 ${CLOUD_CERTS:-~/.config/designassistant-cloud}（只建一次）。
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
[ -f "$here/bin/Cloud.exe" ] || { echo "先构建：dotnet build $here/Cloud.csproj" >&2; exit 1; }
hosts=(workbench.example designhub.example designassistant.example assistant-home.example)
dir="${CLOUD_CERTS:-$HOME/.config/designassistant-cloud}"
mkdir -p "$dir" "$HOME/.config/.mono/httplistener"

for h in "${hosts[@]}"; do grep -qE "^127\.0\.0\.1[[:space:]]+$h([[:space:]]|\$)" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts; done

if [ ! -f "$dir/ca.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=DesignAssistant Cloud Stand-in CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout "$dir/ca.key" -out "$dir/ca.pem" 2>/dev/null
  rm -f "$dir/server.pem"
fi
if [ ! -f "$dir/server.pem" ]; then
  san=$(printf 'DNS:%s,' "${hosts[@]}"); san=${san%,}
  openssl req -newkey rsa:2048 -nodes -subj "/CN=${hosts[0]}" -keyout "$dir/server.key" -out "$dir/server.csr" 2>/dev/null
  printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' "$san" > "$dir/server.ext"
  openssl x509 -req -in "$dir/server.csr" -CA "$dir/ca.pem" -CAkey "$dir/ca.key" -CAcreateserial -days 825 -sha256 -extfile "$dir/server.ext" -out "$dir/server.pem" 2>/dev/null
fi
if ! cmp -s "$dir/ca.pem" /usr/local/share/ca-certificates/designassistant-cloud.crt; then
  cp "$dir/ca.pem" /usr/local/share/ca-certificates/designassistant-cloud.crt
  update-ca-certificates >/dev/null 2>&1
  # Debian 的 mono 包带有钩子 mono-keystore，会随之运行 cert-sync；没有钩子时自己同步到 Mono 的证书库。
  [ -x /etc/ca-certificates/update.d/mono-keystore ] || { command -v cert-sync >/dev/null && cert-sync --quiet /etc/ssl/certs/ca-certificates.crt; }
fi
# Mono 的 HttpListener：443.cer（DER）与 443.pvk（微软 PVK 格式私钥）。
openssl x509 -in "$dir/server.pem" -outform DER -out "$HOME/.config/.mono/httplistener/443.cer"
openssl rsa -in "$dir/server.key" -outform PVK -pvk-none -out "$HOME/.config/.mono/httplistener/443.pvk" 2>/dev/null

export CLOUD_SESSION="${CLOUD_SESSION:-local-session}" CLOUD_BALANCE="${CLOUD_BALANCE:-1000}" CLOUD_OWNER="${CLOUD_OWNER:-designer01}"
export CLOUD_INSTALLER="${CLOUD_INSTALLER:-$here/../installer/bin/Design-Assistant-Setup.exe}" CLOUD_REPLIES="${CLOUD_REPLIES:-}"
export CLOUD_RELEASE_VERSION="${CLOUD_RELEASE_VERSION:-}" CLOUD_BAD_HASH="${CLOUD_BAD_HASH:-}" CLOUD_PRICE_VERSION="${CLOUD_PRICE_VERSION:-}"
exec mono "$here/bin/Cloud.exe"
