#!/usr/bin/env bash
# Builds the program and runs the tests against a local Firebird 3 server (Debian's packages).
# Every step is safe to repeat: what is already installed, running or set is left as it is.
set -euo pipefail
cd "$(dirname "$0")"

if [ ! -x /usr/sbin/fbguard ] || ! command -v gsec >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y firebird3.0-server firebird3.0-utils
fi

# Debian's firebird.conf binds the server to localhost: 127.0.0.1:3050.
listening() { (exec 3<>/dev/tcp/127.0.0.1/3050) 2>/dev/null; }
if ! listening; then
  install -d -o firebird -g firebird /run/firebird3.0
  install -d -m 0770 -o firebird -g firebird /tmp/firebird
  runuser -u firebird -- /usr/sbin/fbguard -daemon -forever
  for _ in $(seq 30); do listening && break; sleep 1; done
fi

# SYSDBA's password becomes masterkey, the AppSettings default; the package leaves a random one.
if ! gsec -user SYSDBA -password masterkey -display SYSDBA >/dev/null 2>&1; then
  (. /etc/firebird/3.0/SYSDBA.password && gsec -user SYSDBA -password "$ISC_PASSWORD" -modify SYSDBA -pw masterkey)
  sed -i 's/^ISC_PASSWORD=.*/ISC_PASSWORD="masterkey"/' /etc/firebird/3.0/SYSDBA.password
fi

dotnet build src/FastEdiMistral.csproj
dotnet test tests/FastEdiMistral.Tests
