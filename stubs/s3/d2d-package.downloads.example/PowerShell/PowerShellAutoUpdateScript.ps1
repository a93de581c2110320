Write-Output "GalraNoD2D auto update script: prod"
