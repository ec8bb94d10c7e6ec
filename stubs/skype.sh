#!/bin/sh
# Stand-in for Skype, the call program: named as it is, it stays up until killed.
printf Skype > /proc/$$/comm
while :; do sleep 5; done
