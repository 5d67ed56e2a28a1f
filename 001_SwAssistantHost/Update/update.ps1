# The update swap (Updater.Start): waits until the host has exited and released its files, then
# unpacks the downloaded package over the app folder; the edition without the installer then starts
# the host again. Embedded as update-noadmin.ps1 and update-installer.ps1; the installer edition is
# started elevated.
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
    # The edition without the installer opens the host again from its folder directly under the app folder.
    if ($PSCommandPath -like '*-noadmin.ps1') { Get-Item (Join-Path $AppDir '*\SwAssistant.Host.exe') | Select-Object -First 1 | ForEach-Object { Start-Process -FilePath $_.FullName -WorkingDirectory $_.DirectoryName -WindowStyle Hidden } }
} catch { Say "Update failed: $_"; exit 1 }
