#!/bin/sh
# Stands in for Playwright's browser download (playwright.ps1 install), which cannot run here: links
# Debian's Chromium where Playwright looks for its headless shell, in the ms-playwright folder of
# the build output that ConfigureChromiumRuntime points PLAYWRIGHT_BROWSERS_PATH at.
# Usage: link-chromium.sh <output folder>
set -e
out=$1
revision=$(sed -n '/"chromium-headless-shell"/,/"revision"/s/.*"revision": *"\([0-9]*\)".*/\1/p' "$out/.playwright/package/browsers.json")
case $(uname -m) in
  aarch64) platform=linux-arm64 ;;
  *) platform=linux64 ;;
esac
dir="$out/ms-playwright/chromium_headless_shell-$revision/chrome-headless-shell-$platform"
mkdir -p "$dir"
ln -sf /usr/bin/chromium "$dir/chrome-headless-shell"
