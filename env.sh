# Sourced by test.sh and start.sh: how the launcher runs under Mono on this machine.
B="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)/build"
export MONO_IOMAP=all                       # the code's backslash paths
export MONO_CONFIG="$B/win32/mono.config"   # kernel32, user32 and ole32 from stubs/win32
export PATH="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)/stubs/explorer:$PATH"
