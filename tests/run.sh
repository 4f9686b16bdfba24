#!/usr/bin/env bash
# Builds the solution, then runs the tests one group to a test process. The groups drive the
# core's static state (its settings, its data root, the program's own threads) in ways of their
# own: the MK4 dock jobs, the MK3 dock and band-firmware jobs, the app's windows, and the rest.
# Run it with stubs/run-with-stand-ins.sh, which the stand-ins need.
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build BribeRo.sln || exit 1

mk4='FullyQualifiedName~BribeRo.Tests.Mk4Dock'
mk3='FullyQualifiedName~BribeRo.Tests.Mk3DockTests|FullyQualifiedName~BribeRo.Tests.BandFirmwareTests'
windows='FullyQualifiedName~BribeRo.Tests.MainWindowJobsTests|FullyQualifiedName~BribeRo.Tests.PinAndSetupWindowTests|FullyQualifiedName~BribeRo.Tests.SchedulerWindowTests|FullyQualifiedName~BribeRo.Tests.SettingsWindowTests'
rest="$(echo "$mk4|$mk3|$windows" | sed 's/~/!~/g; s/|/\&/g')"

status=0
for filter in "$mk4" "$mk3" "$windows" "$rest"; do
    dotnet test tests/BribeRo.Tests --no-build --filter "$filter" || status=1
done
exit $status
