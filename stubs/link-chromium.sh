#!/bin/sh
# Stand-in for PuppeteerSharp's Chrome download, which can't be had here: links Debian's chromium
# into the folders that BrowserFetcher (PuppeteerSharp 25.18.1) checks beside PuppeteerSharp.dll,
# so that DownloadAsync finds Chrome and its headless shell already there.
# Usage: link-chromium.sh <folder that holds PuppeteerSharp.dll>
set -e
dir=${1:?usage: link-chromium.sh <folder that holds PuppeteerSharp.dll>}
build=157.0.8103.78
case $(uname -m) in
    aarch64) platform=LinuxArm64 chrome=chrome-linux-arm64 shell=chrome-headless-shell-linux-arm64 ;;
    *) platform=Linux chrome=chrome-linux64 shell=chrome-headless-shell-linux64 ;;
esac
mkdir -p "$dir/Chrome/$platform-$build/$chrome" "$dir/ChromeHeadlessShell/$platform-$build/$shell"
ln -sf /usr/bin/chromium "$dir/Chrome/$platform-$build/$chrome/chrome"
ln -sf /usr/bin/chromium "$dir/ChromeHeadlessShell/$platform-$build/$shell/chrome-headless-shell"
