#!/bin/sh
# Stand-in for the main program that the updater restarts through --exe (the
# main program is not part of this project): it notes that it was started, and
# in which folder, in started.log there.
echo "started in $(pwd)" >> started.log
