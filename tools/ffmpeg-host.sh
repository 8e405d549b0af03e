#!/usr/bin/env bash
# Installs FFmpeg 7 from Debian 13 packages into a cache folder outside the checkout, without touching
# the system: a private apt configuration downloads the packages, dpkg-deb unpacks them, and
# stubs/ffmpeg runs the binary through the unpacked loader. Prints the folder. Reused once complete.
set -euo pipefail
root="${EDITING_FFMPEG_ROOT:-$HOME/.cache/editing-ffmpeg7}"
if [ -f "$root/.complete" ]; then echo "$root"; exit 0; fi

uri=$(sed -n 's/^URIs:[[:space:]]*//p' /etc/apt/sources.list.d/*.sources 2>/dev/null | tr ' ' '\n' | grep -v security | head -n 1 || true)
[ -n "$uri" ] || uri=$(awk '$1 == "deb" && $0 !~ /security/ { for (i = 2; i <= NF; i++) if ($i ~ /^[a-z]+:\/\//) { print $i; exit } }' /etc/apt/sources.list 2>/dev/null || true)
[ -n "$uri" ] || { echo "ffmpeg-host: no Debian mirror in this machine's apt sources" >&2; exit 1; }

apt="$root.apt"
rm -rf "$apt" "$root"
mkdir -p "$apt/lists/partial" "$apt/cache/archives/partial" "$apt/debs" "$root"
echo "deb $uri trixie main" > "$apt/sources.list"
: > "$apt/status"
opts=(-o Dir::Etc::sourcelist="$apt/sources.list" -o Dir::Etc::sourceparts=- -o Dir::State::Lists="$apt/lists"
      -o Dir::State::status="$apt/status" -o Dir::Cache="$apt/cache" -o Debug::NoLocking=1 -o APT::Sandbox::User=root)
apt-get "${opts[@]}" -qq update >&2
mapfile -t packages < <(apt-cache "${opts[@]}" depends --recurse --no-recommends --no-suggests --no-conflicts \
    --no-breaks --no-replaces --no-enhances ffmpeg | grep -v '^[ <]' | sort -u)
(cd "$apt/debs" && apt-get "${opts[@]}" -qq download "${packages[@]}" >&2)
for deb in "$apt/debs"/*.deb; do dpkg-deb -x "$deb" "$root"; done
# libass finds fonts through fontconfig; the unpacked fonts are not where the system's configuration looks.
cat > "$root/fonts.conf" <<CONF
<?xml version="1.0"?>
<!DOCTYPE fontconfig SYSTEM "fonts.dtd">
<fontconfig><dir>$root/usr/share/fonts</dir><dir>/usr/share/fonts</dir><cachedir>$root/fontconfig-cache</cachedir></fontconfig>
CONF
rm -rf "$apt"
touch "$root/.complete"
echo "$root"
