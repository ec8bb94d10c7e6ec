#!/bin/sh
# Lays out DIR (default run/) as the watchdog's Windows paths land on Linux, where .NET
# reads each of them as one relative file name with backslashes in it.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
dir=${1:-$stubs/../run}
mkdir -p "$dir"
cd "$dir"
mkdir -p 'C:\Program Files\IxravelRobotApplication\'
cp "$stubs/skype.sh" 'c:\program files\skype\phone\skype.exe'
cp "$stubs/robot.sh" 'C:\Program Files\IxravelRobotApplication\IxraVel_Robot_Application.exe'
cp "$stubs/shutdown.sh" shutdown
gcc -shared -fPIC -o libwininet.dll.so "$stubs/wininet.c"
