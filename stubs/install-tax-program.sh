#!/usr/bin/env bash
# A plain stand-in for the tax program's installer, which can't be had here. It leaves only what the
# real installer would leave for the copy tool: DIR holding an empty file named as the program's exe,
# and DIR recorded as InstallLocation in the program's Uninstall entry, through Mono's own registry.
# With --uninstall it removes that entry again and leaves the folder.
# Usage: stubs/install-tax-program.sh DIR | stubs/install-tax-program.sh --uninstall
set -e
exeName=Hojin37.exe
guid='{43C3A187-E33D-4A49-8900-335B72EC852C}'
key='(true == Environment.Is64BitOperatingSystem ? @"SOFTWARE\WOW6432Node" : @"SOFTWARE") + @"\Microsoft\Windows\CurrentVersion\Uninstall\'"$guid"'"'
if [ "$1" = --uninstall ]; then
    csharp -e "Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree($key, false);"
    exit 0
fi
dir=$(realpath -m "${1:?usage: $0 DIR | $0 --uninstall}")
mkdir -p "$dir"
touch "$dir/$exeName"
csharp -e "Microsoft.Win32.Registry.LocalMachine.CreateSubKey($key).SetValue(\"InstallLocation\", @\"$dir\");"
