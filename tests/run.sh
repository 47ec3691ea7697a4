#!/usr/bin/env bash
# Builds the solution and runs every test assembly under tests/ with xunit's console runner on Mono.
set -eu
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
bash Prism.ETL.Discovery/zookeeper.sh  # ZooKeeper on 127.0.0.1:2181 for discovery
dotnet build Fenbeno.Connectors.slnx -c Debug -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
assemblies=$(ls tests/*/bin/Debug/net48/*.Tests.dll)
mono "$runner" $assemblies -parallel none -noshadow "$@"
