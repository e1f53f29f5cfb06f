#!/usr/bin/env bash
# Starts the tool on this machine: builds it and the stand-ins, starts the SQL Server stand-in with
# the two instances the tool knows, installs a product database and writes an older year's backup
# to migrate from (once), then opens the tool, under Xvfb when there is no display.
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all PATH="$PWD/stubs/osql/bin/Debug/net48:$PATH"
data=${SOS_DATA:-/var/tmp/sosmigration}
stub=stubs/SqlServerStub/bin/Debug/net48/SqlServerStub.exe
for project in stubs/osql/osql.csproj stubs/SqlServerStub/SqlServerStub.csproj src/SOSDatabaseMigration.csproj; do
    dotnet build "$project" -nologo -v q
done
mkdir -p "$data"
mono "$stub" serve "$data/sql" SOSHOME80 '<SA_PASSWORD_SOSHOME80>' SOSHOME309 '<SA_PASSWORD_SOSHOME309>' > "$data/server.log" 2>&1 &
trap "kill $!" EXIT
until grep -q ready "$data/server.log"; do sleep 0.2; done
if [ ! -e "$data/SOSHOME2012" ]; then
    mono "$stub" install SOSHOME309 '<SA_PASSWORD_SOSHOME309>' SOSHOME2012 'Switched-On Schoolhouse 2012 - Home Edition Database' "$data/SOSHOME2012/" 7.1.0.19
    mono "$stub" write "$data/SOSHOME2010.bak" 5.1.0.20
fi
echo "A backup to migrate from: $data/SOSHOME2010.bak"
if [ -n "$DISPLAY" ]; then
    mono src/bin/Debug/net48/SOSDatabaseMigration.exe
else
    xvfb-run -a mono src/bin/Debug/net48/SOSDatabaseMigration.exe
fi
