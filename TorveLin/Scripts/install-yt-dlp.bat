@echo off
rem Downloads yt-dlp.exe next to this script, where TorveLin looks for it.
curl -L -o "%~dp0yt-dlp.exe" https://github.com/yt-dlp/yt-dlp/releases/latest/download/yt-dlp.exe
