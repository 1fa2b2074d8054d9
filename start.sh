#!/usr/bin/env bash
# Starts the program here (Linux, Mono): builds it, prepares PostgreSQL as the SQL Server stand-in
# (company database DEMO, SQL login sa), starts the FTP stand-in on 127.0.0.1:21 (licence files and
# diagnostics), puts the Sfera stand-in next to ZamowieniaGt.exe, then runs the program.
# Arguments go to the program, e.g. ./start.sh --admin
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD
dotnet build Zamowienia.slnx -nologo -v q
bash stubs/SqlClient/setup-db.sh "${ZAM_DB:-DEMO}"

# The diagnostics upload has its FTP host fixed in the code; here it is this machine.
grep -q "ftp.orders.example" /etc/hosts || echo "127.0.0.1 ftp.orders.example" >> /etc/hosts
mkdir -p run/ftp/licencje/public_html/serwis/licencje run/ftp/diag/licencje/diag
if ! (exec 3<>/dev/tcp/127.0.0.1/21) 2>/dev/null; then
    nohup /usr/bin/python3 stubs/ftp/ftp-server.py --root run/ftp \
        --user "licencje@serwis.example:${ZAM_FTP_PASSWORD:-Ftp123!}:licencje" \
        --user "diag@orders.example::diag" > run/ftp.log 2>&1 &
    sleep 1
fi

out=Zamowienia.App/bin/Debug/net48
cp stubs/Sfera/bin/Debug/net48/*Sfera*.dll "$out"/
export MONO_IOMAP=all
exec mono "$root/$out/ZamowieniaGt.exe" "$@"
