#!/bin/sh
# Host glue for Mono, run from the working folder of the SQL Server stand-in and BakTracker:
#   sh stubs/windows-paths.sh <instance name>...
# The library names folders with backslashes, as on Windows: "TeldaLin Software\BakTracker" under
# the application data, "CadTech Software\BakTracker" under the temp folder and
# C:\BakTracker-<instance> in the working folder. Under Mono a backslash is part of a file name,
# but DataSet.ReadXml (a path read as a URI) and Process.Start (a working folder) turn it into a
# slash; so each such folder also gets its slash form, a link to the folder itself.
link() {
  mkdir -p "$1\\$2" "$1" && ln -sfn "../$(basename "$1")\\$2" "$1/$2"
}
link "${XDG_CONFIG_HOME:-$HOME/.config}/TeldaLin Software" BakTracker
link "${TMPDIR:-/tmp}/CadTech Software" BakTracker
for instance in "$@"; do
  link "C:" "BakTracker-$instance"
done
