#!/bin/sh
# Loads the sample encyclopedias into a data folder of the SQL Server stand-in: instance SAENCY.
# Usage: load-samples.sh <data folder>
set -e
here=$(dirname "$0")/samples
mkdir -p "$1/SAENCY"
for ency in ProEncy EntEncy Scratch; do
  rm -f "$1/SAENCY/$ency.db"
  cat "$here/schema.sql" "$here/$ency.sql" | sqlite3 "$1/SAENCY/$ency.db"
done
