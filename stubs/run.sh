#!/bin/bash
# Starts EMVCheck with the stand-ins: builds it, lays out run/ (the program's Xml tree, then the stand-ins'
# own data over it, and the simulated card profiles), starts the Thales payShield stand-in on 127.0.0.1:1500,
# then the program under Mono from run/ (its paths use '\', hence MONO_IOMAP=all).
set -e
cd "$(dirname "$0")/.."
dotnet build src/EMVCheck.csproj -v q
dotnet build stubs/ThalesHsm/ThalesHsm.csproj -v q
rm -rf run && mkdir run
cp -r src/bin/Debug/net48/* run/
cp -r stubs/Xml/* run/Xml/
mono stubs/ThalesHsm/bin/Debug/net48/ThalesHsm.exe 1500 $$ &
cd run && MONO_IOMAP=all exec mono EMVCheck.exe
