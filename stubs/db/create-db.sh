#!/bin/sh
# Creates the stand-in company (EvoDemo.db) and common (EvoCommon.db) databases in the folder
# given (default: the program's output folder), replacing any that are there.
set -e
here=$(cd "$(dirname "$0")" && pwd)
dir=${1:-$here/../../bin/Debug/net48}
mkdir -p "$dir"
rm -f "$dir/EvoDemo.db" "$dir/EvoCommon.db"
sqlite3 "$dir/EvoDemo.db" < "$here/company.sql"
sqlite3 "$dir/EvoCommon.db" < "$here/common.sql"
