#!/bin/sh
# Stand-in for Windows' shutdown: appends the arguments it got to shutdown.log in its
# folder and restarts nothing.
echo "$*" >> "$(dirname "$0")/shutdown.log"
