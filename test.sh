#!/usr/bin/env bash
# Baut beide Programme und führt die Tests unter Mono aus (ohne WPF: nur was Mono laden kann).
set -euo pipefail
cd "$(dirname "$0")"
# restic.exe und seine Lizenz für das Setup; hier Debians restic.
restic_exe=${RESTIC_EXE:-/usr/bin/restic}
restic_lizenz=${RESTIC_LIZENZ:-/usr/share/doc/restic/copyright}
dotnet build TresorBackupSetup/TresorBackupSetup.csproj -nologo -v q -p:ResticExe="$restic_exe" -p:ResticLizenz="$restic_lizenz"
dotnet build tests/TresorBackup.Tests.csproj -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
# Ein eigenes Zuhause (auch für Temporäres): Cfg.Dir liegt unter LocalApplicationData, claude schreibt ~/.claude.json.
home=$(mktemp -d)
trap 'rm -rf "$home"' EXIT
env -u XDG_DATA_HOME -u XDG_CONFIG_HOME HOME="$home" TMPDIR="$home" PATH="$PWD/tests/node_modules/@anthropic-ai/claude-code/bin:$PATH" \
  mono "$runner" tests/bin/Debug/net48/TresorBackup.Tests.dll -noappdomain "$@"
