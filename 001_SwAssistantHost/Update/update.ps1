# The update swap (Updater.Start): waits until the host has exited and released its files, then
# unpacks the downloaded package over the app folder. Embedded as update-noadmin.ps1 and
# update-installer.ps1; the installer edition is started elevated.
param([string]$Zip, [string]$AppDir, [string]$Version, [string]$Log)
function Say($text) { Add-Content -Path $Log -Value ("{0:u} {1}" -f (Get-Date), $text) }
try {
    Say "Installing $Version into $AppDir"
    Get-Process -Name 'SwAssistant.Host' -ErrorAction SilentlyContinue | Wait-Process -Timeout 60 -ErrorAction SilentlyContinue
    $unpacked = Join-Path ([IO.Path]::GetTempPath()) ("swassistant-update-" + $Version)
    if (Test-Path $unpacked) { Remove-Item $unpacked -Recurse -Force }
    Expand-Archive -Path $Zip -DestinationPath $unpacked -Force
    Copy-Item -Path (Join-Path $unpacked '*') -Destination $AppDir -Recurse -Force
    Remove-Item $unpacked -Recurse -Force
    Say "Installed $Version"
} catch { Say "Update failed: $_"; exit 1 }
