#!/usr/bin/env bash
# Builds the service, its stand-ins and the tests, then runs the tests under Mono.
set -o pipefail
cd "$(dirname "$0")"
dotnet build VelvaTor.sln -nologo -v q || exit 1
# The xunit runner needs Mono's facade assemblies (System.Runtime...), which Debian ships only in
# mono-devel; that package also installs a messaging provider that would replace the queue
# stand-in, so its facades are unpacked here instead of installing it.
if [ ! -d build/facades ]; then
    tmp=$(mktemp -d)
    (cd "$tmp" && apt-get download mono-devel && dpkg -x mono-devel_*.deb x) || exit 1
    cp -r "$tmp"/x/usr/lib/mono/4.5/Facades build/facades && rm -rf "$tmp"
fi
MONO_PATH="$PWD/build/facades" MONO_IOMAP=all mono build/xunit/xunit.console.exe build/VelvaTor.Tests.dll -parallel none | tee build/test-output.txt
rc=$?
# One plain closing line: "N passed, N failed".
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' build/test-output.txt | tail -1 |
    while read total errors failed skipped; do echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"; done
exit $rc
