#!/usr/bin/env bash
# The test command (README): starts the stand-ins that the tests use, builds, and runs the tests.
# Run as root (the stand-ins make a local CA, /etc/hosts names and a network namespace).
# Mono's WinForms posts every form's continuations to the first thread that made a control, so form
# tests of one class time out or hang after another class's forms ran in the same process (see
# README): each test class runs in a test process of its own, and one that hangs is stopped after
# 600 s. Exits non-zero when any class fails.
set -euo pipefail
cd "$(dirname "$0")/.."

# The web stand-in (local CA, /etc/hosts names, HTTPS on 127.0.0.1:443) that the tests call.
bash stubs/web/start.sh
# The NAT-PMP router stand-in: the tests run inside its network namespace.
bash stubs/natpmp/netns.sh up
trap 'bash stubs/natpmp/netns.sh down; bash stubs/web/stop.sh' EXIT

# Restore and build outside the namespace, where the package registry is reachable.
dotnet build tests/ValnoVik.Tests
failed=()
classes=$(grep -hoE "^public (sealed )?class [A-Za-z0-9]+Tests\b" tests/ValnoVik.Tests/*.cs | awk '{print $NF}' | sort -u)
for own in $classes; do
    timeout 600 bash stubs/natpmp/netns.sh exec env MONO_IOMAP=all xvfb-run -a dotnet test tests/ValnoVik.Tests --no-build \
        --filter "FullyQualifiedName~ValnoVik.Tests.$own." || failed+=("$own")
done
if [ ${#failed[@]} -gt 0 ]; then
    echo "Failed test classes: ${failed[*]}" >&2
    exit 1
fi
