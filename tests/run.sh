#!/bin/bash
# Runs build/setup.exe and build/uninstall.exe as users do (after ./build.sh), each case with its own
# HOME and TMPDIR, answering the message boxes with xdotool and reading their text through the
# clipboard, then reads the files and Mono's registry files that result.
[ -n "$DISPLAY" ] || exec xvfb-run -a "$0" "$@"
root=$(cd "$(dirname "$0")/.." && pwd)
export PATH="$root/stubs:$PATH" LD_LIBRARY_PATH="$root/build"
base=$(mktemp -d)
thumbprint=$(sha1sum < "$root/build/RangerConverter.cer" | cut -c1-40)
trusted=/usr/share/.mono/certs/TrustedPeople/$thumbprint.cer
trap 'rm -f "$trusted"' EXIT
passed=0 failed=0

# run KEYS PROGRAM ARGS...: answers each message box with the next key, keeps their text in $boxes
# and the exit code in $rc. on_box, when a test defines it, runs before each key.
run() {
    local keys=$1 w k; shift
    timeout 60 mono "$@" 2>> "$HOME/stderr" & local pid=$!
    boxes=
    for k in $keys; do
        w=$(timeout 30 xdotool search --sync --name '^Ranger Converter$' | head -1)
        sleep 0.5; xdotool key ctrl+c; sleep 0.3
        boxes+=$(timeout 5 xclip -o -selection clipboard)
        type on_box &> /dev/null && on_box
        xdotool key $k
        while xdotool search --name '^Ranger Converter$' 2> /dev/null | grep -qx "$w"; do sleep 0.2; done
    done
    wait $pid; rc=$?
}
# val KEY NAME: value NAME of HKCU\Software\KEY in Mono's values.xml.
val() {
    local f=$HOME/.mono/registry/CurrentUser/software/$(echo "${1//\\//}" | tr A-Z a-z)/values.xml
    [ -f "$f" ] && tr '\n' ' ' < "$f" | grep -o "<value name=\"$2\" type=\"[a-z]*\">[^<]*" | sed 's/.*">//; s/&quot;/"/g'
}
has() { [[ $boxes == *"$1"* ]]; }
removed() {
    local p
    for p in "$T" "$R"/classes/rangerconverter.{menu,videomenu,audiomenu} "$R"/classes/systemfileassociations/.{jpg,mp3}/shell/rangerconverter \
        "$R/microsoft/windows/currentversion/uninstall/rangerconverter" "$R/rangerconverter"; do [ ! -e "$p" ] || return 1; done
    [ ! -s "$HOME/.appx-packages" ]
}
set_language() { mkdir -p "$R/rangerconverter" && echo "<values><value name=\"Language\" type=\"string\">$1</value></values>" > "$R/rangerconverter/values.xml"; }
package() { printf 'RenveLor.RangerConverter\t%s\t%s\n' "$T/RangerConverter.msix" "$T"; }

test_install_ok() {
    run "Return Escape Return" "$root/build/setup.exe"
    local size=$(( ($(stat -c %s "$T"/* | paste -sd+)) / 1024 ))
    [ $rc = 0 ] && has "Install Ranger Converter 1.3.0?" && has "Done." && [ -f "$T/uninstall.exe" ] && [ -f "$T/icon.ico" ] &&
    [ "$(val 'Classes\RangerConverter.Menu\shell\01jpg' MUIVerb)" = "To JPG" ] &&
    [ "$(val 'Classes\RangerConverter.Menu\shell\10crop' MultiSelectModel)" = "Single" ] &&
    [ "$(val 'Classes\RangerConverter.Menu\shell\01jpg\command' '')" = "\"$T/launcher.exe\" jpg \"%1\"" ] &&
    [ "$(val 'Classes\RangerConverter.VideoMenu\shell\08xmp3' MUIVerb)" = "Audio → MP3" ] &&
    [ "$(val 'Classes\RangerConverter.AudioMenu\shell\01amp3' MUIVerb)" = "To MP3" ] &&
    [ "$(val 'Classes\SystemFileAssociations\.jpg\shell\RangerConverter' ExtendedSubCommandsKey)" = "RangerConverter.Menu" ] &&
    [ "$(val 'Classes\SystemFileAssociations\.mp4\shell\RangerConverter' ExtendedSubCommandsKey)" = "RangerConverter.VideoMenu" ] &&
    [ "$(val 'Classes\SystemFileAssociations\.flac\shell\RangerConverter' ExtendedSubCommandsKey)" = "RangerConverter.AudioMenu" ] &&
    [ "$(val 'Microsoft\Windows\CurrentVersion\Uninstall\RangerConverter' QuietUninstallString)" = "\"$T/uninstall.exe\" /silent" ] &&
    [ "$(val 'Microsoft\Windows\CurrentVersion\Uninstall\RangerConverter' EstimatedSize)" = "$size" ] &&
    has "Windows must trust the program signature" && has "also under “Show more options”" && [ ! -e "$trusted" ] && [ ! -s "$HOME/.appx-packages" ]
}
test_install_cancel() {
    run "Escape" "$root/build/setup.exe"
    [ $rc = 1 ] && [ ! -e "$T" ] && [ ! -e "$R" ]
}
test_silent_then_update_rebuilds() {
    run "" "$root/build/setup.exe" /silent
    [ -z "$boxes" ] && [ ! -e "$trusted" ] && [ ! -s "$HOME/.appx-packages" ] || return 1
    touch "$T/stale.txt"; rm -r "$R/classes/rangerconverter.menu/shell/01jpg"
    run "Escape Return" "$root/build/setup.exe" /update
    [ $rc = 0 ] && ! has "Install Ranger" && has "Done." && [ ! -e "$T/stale.txt" ] && [ -f "$T/uninstall.exe" ] &&
    [ "$(val 'Classes\RangerConverter.Menu\shell\01jpg' MUIVerb)" = "To JPG" ]
}
test_setup_uninstall_cancel_then_confirm() {
    run "" "$root/build/setup.exe" /silent; set_language en; package > "$HOME/.appx-packages"
    run "Escape" "$root/build/setup.exe" /uninstall
    [ $rc = 1 ] && [ -f "$T/uninstall.exe" ] || return 1
    run "Return Return" "$root/build/setup.exe" /uninstall
    [ $rc = 0 ] && has "Remove Ranger Converter?" && has "has been removed" && removed
}
test_extracted_uninstall_silent() {
    run "" "$root/build/setup.exe" /silent; set_language en
    run "" "$T/uninstall.exe" /silent
    [ $rc = 0 ] && [ -z "$boxes" ] && removed
}
test_uninstall_from_target_restarts_from_temp() {
    run "" "$root/build/setup.exe" /silent
    cp "$T/uninstall.exe" "$HOME/.local/share/Programs\\RangerConverter\\uninstall.exe"
    run "Return Return" "$HOME/.local/share/Programs\\RangerConverter\\uninstall.exe"
    while pgrep -f "$TMPDIR/rc_uninstall.exe" > /dev/null; do sleep 0.2; done
    [ $rc = 0 ] && [ -f "$TMPDIR/rc_uninstall.exe" ] && has "has been removed" && removed
}
test_language_pt() {
    set_language pt
    run "" "$root/build/setup.exe" /silent
    [ "$(val 'Classes\RangerConverter.Menu\shell\01jpg' MUIVerb)" = "Para JPG" ] &&
    [ "$(val 'Classes\RangerConverter.VideoMenu\shell\08xmp3' MUIVerb)" = "Áudio → MP3" ]
}
test_error_exits_2() {
    mkdir -p "$HOME/.local/share"; touch "$T"
    run "" "$root/build/setup.exe" /silent
    [ $rc = 2 ] && [ -z "$boxes" ] || return 1
    run "Return Return" "$root/build/setup.exe"
    [ $rc = 2 ] && has "Close the Ranger Converter windows and try again."
}
test_trust_then_package_then_reinstall() {
    run "Return Return Return" "$root/build/setup.exe"
    [ $rc = 0 ] && has "The item is in the new Windows 11 menu" && [ -f "$trusted" ] && [ "$(cat "$HOME/.appx-packages")" = "$(package)" ] || return 1
    : > "$HOME/.appx-packages"
    run "" "$root/build/setup.exe" /silent
    [ "$(cat "$HOME/.appx-packages")" = "$(package)" ] || return 1
    rm "$trusted"
    run "" "$root/build/setup.exe" /silent
    [ $rc = 0 ] && [ ! -s "$HOME/.appx-packages" ]
}
test_no_certutil_no_permission() {
    mkdir "$HOME/bin"; ln -s "$root/stubs/powershell.exe" "$HOME/bin/"
    PATH="$HOME/bin:${PATH#$root/stubs:}" run "Return Return Return" "$root/build/setup.exe"
    [ $rc = 0 ] && has "was not enabled (no administrator permission)" && has "“Show more options”" && [ ! -s "$HOME/.appx-packages" ]
}
test_failing_add_package() {
    on_box() { [[ $boxes != *"must trust"* ]] || echo broken > "$T/RangerConverter.msix"; }
    run "Return Return Return" "$root/build/setup.exe"
    [ $rc = 0 ] && has "Could not enable the new Windows 11 menu:
Add-AppxPackage: package not found or not readable: $T/RangerConverter.msix" && [ ! -s "$HOME/.appx-packages" ] || return 1
    mkdir "$HOME/bin"; printf '#!/bin/bash\nyes "Add-AppxPackage: failed" | head -c 70000 >&2; exit 1\n' > "$HOME/bin/powershell.exe"
    chmod +x "$HOME/bin/powershell.exe"; PATH="$HOME/bin:$PATH" run "" "$root/build/setup.exe" /silent
    [ $rc = 0 ]
}

for t in ${*:-$(declare -F | awk '$3 ~ /^test_/ {print $3}')}; do
    export HOME=$base/$t TMPDIR=$base/$t/tmp; mkdir -p "$TMPDIR"
    T="$HOME/.local/share/Programs\\RangerConverter" R=$HOME/.mono/registry/CurrentUser/software
    unset -f on_box; rm -f "$trusted"
    if $t; then passed=$((passed + 1)); echo "ok   $t"; else failed=$((failed + 1)); echo "FAIL $t (exit $rc)"; fi
done
rm -rf "$base"
echo "$passed passed, $failed failed"
[ $failed = 0 ]
