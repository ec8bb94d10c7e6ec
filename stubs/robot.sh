#!/bin/sh
# Stand-in for the robot application: named as it is, it writes its heartbeat counter
# 1, 2, 3, ... every 2 s to the pid file, through a temporary file and mv.
printf IxraVel_Robot_Application > /proc/$$/comm
pid='../c:\program files\mantarobotrobotapplication\ixravel.pid'
count=0
while :; do
    count=$((count + 1))
    printf %d $count > "$pid.tmp"
    mv "$pid.tmp" "$pid"
    sleep 2
done
